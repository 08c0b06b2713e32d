/*
 * Downloads the full client zip into the app folder and extracts it into the current server's
 * client folder. It then hands off to FileChecker.ApplyPendingAsync to bring the result in line
 * with the patch list. Status and progress go out through the core's events. Failures during
 * download or extraction are logged, reported through ErrorOccurred, and return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// Installs the full client package (a zip at the list's ClientUrl), then checks it like an update.
    /// </summary>
    internal static class ClientDownloader
    {
        private const string PackageFileName = "client_package.zip";

        public static async Task<bool> DownloadAndExtract(LauncherCore core)
        {
            if (string.IsNullOrWhiteSpace(CoreGlobals.ClientDownloadUrl))
            {
                core.RaiseErrorOccurred("A ListaPatch nao publica o pacote completo do cliente.", "Erro de Download");
                return false;
            }
            string clientFolder = CoreGlobals.GetClientFolder();
            if (clientFolder == null)
            {
                core.RaiseErrorOccurred(CoreTexts.GetText("NOSERVER"), "Erro");
                return false;
            }
            string package = Path.Combine(CoreGlobals.GetAppFolder(), PackageFileName);
            try
            {
                core.RaiseShowStatus(true);
                core.RaiseStatusChanged("DOWNLOADING");
                await HttpDownload.DownloadToFileAsync(CoreGlobals.ClientDownloadUrl, package, delegate(long done, long total, double speed)
                {
                    // Percent is done * 100 / total in integer math, so 512 of 2048 bytes reports
                    // 25. An unknown total of 0 reports 0 instead of dividing.
                    core.RaiseCurrentProgressChanged(total > 0 ? (int)(done * 100 / total) : 0, speed, done, total);
                }).ConfigureAwait(false);

                core.RaiseStatusChanged("EXTRACTING");
                using (var archive = ZipFile.OpenRead(package))
                {
                    // Every entry is resolved before anything is written, so a package with a bad
                    // name changes nothing.
                    var targets = new List<KeyValuePair<ZipArchiveEntry, string>>();
                    foreach (var entry in archive.Entries)
                    {
                        // Entries with an empty Name are directory entries and are skipped;
                        // folders are created from each file's own path instead.
                        if (!string.IsNullOrEmpty(entry.Name))
                            targets.Add(new KeyValuePair<ZipArchiveEntry, string>(entry, ManifestPath.ResolveInside(clientFolder, entry.FullName)));
                    }
                    // A clean install removes the whole folder, including files the package does
                    // not contain. The flag is cleared only after extraction succeeds, so a failed
                    // install still wipes on the next try.
                    if (CoreGlobals.PendingCleanInstall && Directory.Exists(clientFolder))
                        Directory.Delete(clientFolder, true);
                    foreach (var target in targets)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target.Value));
                        target.Key.ExtractToFile(target.Value, true);
                    }
                }
                // The package is deleted on success; on failure the catch deletes it too and
                // ignores any error from that delete.
                File.Delete(package);
                CoreGlobals.PendingCleanInstall = false;
                // Records the list's detected version as the installed one, so later checks
                // compare against it.
                core.LocalClientVersion = core.DetectedClientVersion;
                CoreDiagnostics.Log("Package", "cliente " + core.DetectedClientVersion + " extraido em " + clientFolder);
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("Package", "falhou: " + ex.Message);
                try
                {
                    File.Delete(package);
                }
                catch
                {
                }
                core.RaiseShowStatus(false);
                core.RaiseErrorOccurred("Nao foi possivel instalar o cliente: " + ex.Message, "Erro de Download");
                return false;
            }
            // The method's result is ApplyPendingAsync's, so a successful extraction can still
            // return false when that step does.
            return await FileChecker.ApplyPendingAsync(core).ConfigureAwait(false);
        }
    }
}
