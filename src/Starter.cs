/*
 * Launches the current server's client from its folder and reports the outcome through
 * LauncherCore events; separately, it checks by process name whether the current client or any
 * known client is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// Starts the current server's client and tells whether a client runs.
    /// </summary>
    internal static class Starter
    {
        /// <summary>The caller holds the lease, so no client file changes until the process is started.</summary>
        public static Task<bool> StartAsync(LauncherCore core, ManifestIntegrityLease lease)
        {
            try
            {
                // Any failure, including a null Current, lands in the catch, which hides Play and
                // raises an error instead of throwing.
                var server = ServerRegistry.Current;
                string executable = server.ClientExecutable;
                // Downloads and extracted files carry no execute bit off Windows.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(executable, File.GetUnixFileMode(executable) | UnixFileMode.UserExecute);
                core.RaiseStatusChanged("STARTING");
                // With UseShellExecute false the file is started directly, in the client folder.
                // The Process object is disposed at once, which releases the handle but leaves the
                // client running.
                using (var process = Process.Start(new ProcessStartInfo(executable)
                {
                    WorkingDirectory = server.ClientFolder,
                    UseShellExecute = false
                }))
                {
                    CoreDiagnostics.Log("Start", "cliente " + server.Id + " iniciado, pid " + process.Id);
                }
                // True means only that the process started, not that the client is still running.
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("Start", "falhou: " + ex.Message);
                core.RaiseShowPlay(false);
                core.RaiseErrorOccurred("Nao foi possivel iniciar o cliente: " + ex.Message, "Erro");
                return Task.FromResult(false);
            }
        }

        public static bool IsClientRunning()
        {
            return IsRunning(ServerRegistry.Current);
        }

        public static bool IsAnyClientRunning()
        {
            return ServerRegistry.Available.Any(IsRunning);
        }

        private static bool IsRunning(ServerDefinition server)
        {
            if (server == null || string.IsNullOrWhiteSpace(server.Executable))
                return false;
            // Matching uses the executable name without its extension, so any process with that
            // name counts, wherever it was started from; the objects are disposed because only
            // their count is used.
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(server.Executable));
            foreach (var process in processes)
                process.Dispose();
            return processes.Length > 0;
        }
    }
}
