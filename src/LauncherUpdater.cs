/*
 * Checks for and applies the launcher's self-update. CheckAsync fetches the release JSON and
 * returns it only when its version is newer, and on any failure it logs and returns null.
 * DownloadAndApplyAsync downloads the file beside the running binary as .new and compares its
 * length with the published size. It then renames the current file to .old and moves the new file
 * into its place, reporting progress and failure through LauncherCore events.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// The launcher's own update: the release JSON at LauncherUpdateUrl, its file downloaded and
    /// swapped in beside the library. The host restarts afterwards.
    /// </summary>
    internal static class LauncherUpdater
    {
        public class Release
        {
            public string Version { get; set; }
            public string FileName { get; set; }
            public string Notes { get; set; }
            public long SizeBytes { get; set; }
            public bool Mandatory { get; set; }
            public string ReleasedAt { get; set; }
        }

        /// <summary>The published release when it is newer than localVersion, else null.</summary>
        public static async Task<Release> CheckAsync(Version localVersion)
        {
            try
            {
                string json;
                using (var http = HttpDownload.CreateClient())
                    json = await http.GetStringAsync(CoreGlobals.LauncherUpdateUrl).ConfigureAwait(false);
                var release = JsonConvert.DeserializeObject<Release>(json);
                Version published;
                if (release == null || !Version.TryParse(release.Version, out published))
                {
                    CoreDiagnostics.Log("LauncherUpdate", "release sem versao valida");
                    return null;
                }
                // A null local version accepts any valid release; otherwise only a strictly
                // greater one counts, so a release of 1.4.0 against a local 1.3.9 is returned and
                // 1.3.9 against 1.3.9 gives null.
                return localVersion == null || published > localVersion ? release : null;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("LauncherUpdate", "verificacao falhou: " + ex.Message);
                return null;
            }
        }

        public static async Task<bool> DownloadAndApplyAsync(LauncherCore core, Release release)
        {
            string downloaded = null;
            try
            {
                string target = ManifestPath.ResolveInside(AppContext.BaseDirectory, release.FileName);
                downloaded = target + ".new";
                // FileName is resolved relative to the update URL, so a release JSON at
                // /updates/release.json naming app.zip is downloaded from /updates/app.zip.
                string url = new Uri(new Uri(CoreGlobals.LauncherUpdateUrl), release.FileName).AbsoluteUri;
                await HttpDownload.DownloadToFileAsync(url, downloaded, delegate(long done, long total, double speed)
                {
                    // The percentage is computed in long before the cast: 5,000,000 of 20,000,000
                    // bytes gives 25, and with no published size it stays 0.
                    core.RaiseLauncherUpdateProgress(release.SizeBytes > 0 ? (int)(done * 100 / release.SizeBytes) : 0);
                }).ConfigureAwait(false);
                long length = new FileInfo(downloaded).Length;
                // Length is the only content check, and it is exact, so any mismatch throws before
                // the current file is touched.
                if (length != release.SizeBytes)
                    throw new InvalidDataException("tamanho " + length + " difere do publicado " + release.SizeBytes);
                // The current file is renamed aside, replacing any earlier .old, so the new file
                // can take its name.
                if (File.Exists(target))
                    File.Move(target, target + ".old", true);
                File.Move(downloaded, target);
                CoreDiagnostics.Log("LauncherUpdate", "versao " + release.Version + " aplicada; reinicie o launcher");
                return true;
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("LauncherUpdate", "falhou: " + ex.Message);
                // Deleting the partial .new file is best effort, so a failure here cannot hide the
                // error reported below.
                try
                {
                    if (downloaded != null)
                        File.Delete(downloaded);
                }
                catch
                {
                }
                core.RaiseLauncherUpdateFailed("Nao foi possivel atualizar o launcher: " + ex.Message);
                return false;
            }
        }
    }
}
