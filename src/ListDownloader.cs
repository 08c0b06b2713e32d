/*
 * Fetches the current server's patch list and publishes it into the shared CoreGlobals manifest
 * state. Every field is reset first. The JSON is parsed and each name validated into local lists,
 * and the globals are filled only after all names pass. The list's SHA-256 is recorded,
 * LauncherCore receives the detected versions through properties and an event, and ManifestValid
 * is set last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// Downloads the current server's patch list (ListaPatch) and makes it the manifest.
    /// </summary>
    internal static class ListDownloader
    {
        private sealed class ListaPatch
        {
            public string Version { get; set; }
            public int UpdateVersion { get; set; }
            public string ClientUrl { get; set; }
            public bool Delta { get; set; }
            public List<CoreGlobals.FileEntry> Files { get; set; }
            public List<string> Removed { get; set; }
        }

        /// <summary>
        /// Raises no error itself: a failure leaves ManifestValid false, Files empty and
        /// ManifestError saying why, which FileChecker reports.
        /// </summary>
        public static async Task DownloadListAsync(LauncherCore core)
        {
            // Resetting everything up front means a missing server or a failed download leaves
            // nothing from an earlier list behind.
            CoreGlobals.ManifestValid = false;
            CoreGlobals.ManifestIsDelta = false;
            CoreGlobals.ManifestError = string.Empty;
            CoreGlobals.Files.Clear();
            CoreGlobals.RemovedFiles.Clear();
            CoreGlobals.OldFiles.Clear();
            CoreGlobals.ClientDownloadUrl = string.Empty;
            CoreGlobals.PatchUpdateVersion = 0;
            CoreGlobals.PatchListHash = string.Empty;

            var server = ServerRegistry.Current;
            if (server == null)
            {
                CoreGlobals.ManifestError = CoreTexts.GetText("NOSERVER");
                return;
            }
            try
            {
                byte[] data;
                using (var http = HttpDownload.CreateClient())
                    data = await http.GetByteArrayAsync(server.PatchListUrl).ConfigureAwait(false);
                var list = JsonConvert.DeserializeObject<ListaPatch>(Encoding.UTF8.GetString(data));
                if (list == null || list.Files == null)
                    throw new InvalidDataException("a lista nao tem arquivos");

                // Names are compared ignoring case after normalization, so Data\A.bin and
                // data/a.bin are duplicates and reject the whole list; a null entry reaches
                // Normalize as null and throws there.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var files = new List<CoreGlobals.FileEntry>();
                foreach (var file in list.Files)
                {
                    string name = Normalize(file != null ? file.Name : null);
                    if (!names.Add(name))
                        throw new InvalidDataException("arquivo repetido: " + name);
                    files.Add(new CoreGlobals.FileEntry { Name = name, Size = file.Size, Hash = file.Hash });
                }
                var removed = new List<string>();
                foreach (string name in list.Removed ?? new List<string>())
                    removed.Add(Normalize(name));

                // The globals are filled only after every name has passed, so one bad entry leaves
                // Files empty instead of half loaded.
                CoreGlobals.Files.AddRange(files);
                CoreGlobals.RemovedFiles.AddRange(removed);
                CoreGlobals.ManifestIsDelta = list.Delta;
                var listUri = new Uri(server.PatchListUrl);
                // A relative ClientUrl resolves against the list's URL, while an absolute one is
                // used as given.
                if (!string.IsNullOrWhiteSpace(list.ClientUrl))
                    CoreGlobals.ClientDownloadUrl = new Uri(listUri, list.ClientUrl).AbsoluteUri;
                CoreGlobals.PatchUpdateVersion = list.UpdateVersion;
                // The hash covers the raw downloaded bytes, not the parsed content, so a change to
                // any byte of the list gives a different lowercase hex value.
                CoreGlobals.PatchListHash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
                core.DetectedClientVersion = list.Version;
                core.DetectedUpdateVersion = list.UpdateVersion;
                core.RaiseClientVersionDetected(list.Version, list.UpdateVersion);
                // This is set after the version event, so handlers of that event still see
                // ManifestValid as false.
                CoreGlobals.ManifestValid = true;
                CoreDiagnostics.Log("ListaPatch", "versao " + list.Version + ", update " + list.UpdateVersion + ", " + files.Count + " arquivo(s)");
            }
            catch (Exception ex)
            {
                // Clears again because a throw after AddRange, for example from an unparsable
                // ClientUrl, would otherwise leave entries behind.
                CoreGlobals.Files.Clear();
                CoreGlobals.RemovedFiles.Clear();
                CoreGlobals.ManifestError = "Nao foi possivel obter a ListaPatch: " + ex.Message;
                CoreDiagnostics.Log("ListaPatch", CoreGlobals.ManifestError);
            }
        }

        /// <summary>
        /// Turns a validation failure into an exception so the catch in DownloadListAsync rejects
        /// the whole list.
        /// </summary>
        private static string Normalize(string name)
        {
            string normalized;
            string error;
            if (!ManifestPath.TryNormalize(name, out normalized, out error))
                throw new InvalidDataException(error);
            return normalized;
        }
    }
}
