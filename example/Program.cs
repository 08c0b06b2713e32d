/*
 * Runs one launch cycle from a console. It builds the core and prints its status, progress, error
 * and button-visibility events. It then refreshes the server list, runs the startup check, applies
 * the action that check decided, and starts the client. The exit code is 0 when the client started
 * and 1 otherwise.
 */
using System;
using System.Threading.Tasks;
using OmegaLauncher.Core;

namespace OmegaLauncher.Example
{
    /// <summary>
    /// A console host: checks the current server's client, installs or updates it, then starts it.
    /// </summary>
    internal static class Program
    {
        private static async Task<int> Main()
        {
            var core = new LauncherCore(new LauncherSettings());
            int lastProgress = -1;
            core.StatusChanged += (sender, e) => Console.WriteLine("[status] " + e.Key + (e.Args.Length > 0 ? ": " + string.Join(" ", e.Args) : ""));
            core.CurrentProgressChanged += (sender, e) =>
            {
                // Progress is printed only when the value enters a new tens band. With
                // lastProgress 23, a value of 27 gives 2 == 2 and is skipped, while 31 gives 3 and
                // is printed. Since -1 / 10 truncates to 0, values 0 to 9 are never printed at the
                // start.
                if (e.Value / 10 == lastProgress / 10)
                    return;
                lastProgress = e.Value;
                Console.WriteLine("[progresso] " + e.Value + "% (" + e.DownloadedBytes + " de " + e.TotalBytes + " bytes)");
            };
            core.ErrorOccurred += (sender, e) => Console.WriteLine("[erro] " + e.Title + ": " + e.Message);
            core.ShowPlayRequested += (sender, visible) => Console.WriteLine("[botao] Jogar: " + visible);
            core.ShowUpdateRequested += (sender, visible) => Console.WriteLine("[botao] Atualizar: " + visible);
            core.ShowDownloadRequested += (sender, visible) => Console.WriteLine("[botao] Baixar cliente: " + visible);

            await core.RefreshServersAsync();
            Console.WriteLine("Servidor: " + (core.CurrentServer != null ? core.CurrentServer.Id : "(nenhum)") + ", pasta " + core.ClientInstallFolder);
            await core.StartAsync();
            // ReinstallClient and FullPackage both take the full-package path and Incremental
            // applies the pending files. Any other action leaves the client as it is and goes
            // straight to starting it.
            switch (core.DecideActionFromLastCheck())
            {
                case UpdateAction.ReinstallClient:
                case UpdateAction.FullPackage:
                    await core.DownloadFullClientAsync();
                    break;
                case UpdateAction.Incremental:
                    await core.ApplyPendingUpdateAsync();
                    break;
            }
            bool started = await core.StartGameAsync();
            Console.WriteLine(started ? "Cliente iniciado." : "O cliente nao foi iniciado.");
            return started ? 0 : 1;
        }
    }
}
