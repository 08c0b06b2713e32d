using System.Threading.Tasks;

namespace OmegaLauncher.Core
{
    internal static class Networking
    {
        /// <summary>The start: patch list, then the file check that offers Play, Update or Download.</summary>
        public static async Task CheckNetwork(LauncherCore core)
        {
            core.RaiseShowStatus(true);
            core.RaiseStatusChanged("LISTPATCH");
            await ListDownloader.DownloadListAsync(core).ConfigureAwait(false);
            await FileChecker.CheckFiles(core).ConfigureAwait(false);
        }
    }
}
