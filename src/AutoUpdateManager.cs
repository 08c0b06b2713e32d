/*
 * Thin wrappers that ask FileChecker.Planejar which update action a core needs and act on the
 * answer. The two checks only compare the planned action. The apply method plans again, takes
 * either the full-package path or the pending-file path, and reports the outcome through the
 * core's incremental-update events.
 */
using System;
using System.Threading.Tasks;

namespace OmegaLauncher.Core
{
    internal static class AutoUpdateManager
    {
        /// <summary>A new minor version: the full package is needed.</summary>
        public static bool CheckMinorVersionUpdate(LauncherCore core)
        {
            return FileChecker.Planejar(core) == UpdateAction.FullPackage;
        }

        /// <summary>A new patch version: the changed files are enough.</summary>
        public static bool CheckIncrementalVersionUpdate(LauncherCore core)
        {
            return FileChecker.Planejar(core) == UpdateAction.Incremental;
        }

        public static async Task<bool> DownloadAndApplyMinorUpdate(LauncherCore core)
        {
            bool applied;
            try
            {
                // Planejar is called again here, so the choice reflects the state at this moment
                // rather than the result of an earlier check.
                applied = FileChecker.Planejar(core) == UpdateAction.FullPackage
                    ? await ClientDownloader.DownloadAndExtract(core).ConfigureAwait(false)
                    : await FileChecker.ApplyPendingAsync(core).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An exception from either path is reported as a failure carrying its message and
                // does not propagate to the caller.
                core.RaiseIncrementalUpdateFailed(ex.Message);
                return false;
            }
            // On failure the message is ManifestError when it has text, otherwise a fixed
            // sentence.
            if (applied)
                core.RaiseIncrementalUpdateCompleted(core.DetectedClientVersion);
            else
                core.RaiseIncrementalUpdateFailed(string.IsNullOrWhiteSpace(CoreGlobals.ManifestError)
                    ? "A atualizacao do cliente nao foi concluida." : CoreGlobals.ManifestError);
            return applied;
        }
    }
}
