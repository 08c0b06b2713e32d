/*
 * Guards the client files between verification and launch. Acquire opens every manifest file for
 * reading and checks that it exists with the listed size, and when asked, that the folder holds
 * nothing unlisted. The open handles share neither write nor delete access until Dispose closes
 * them. FindUnexpectedFiles also works on its own and leaves out the update state, the hash cache
 * and the transaction folder. A failure during Acquire closes what was already opened and
 * rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// Holds every file of the manifest open for reading, so none can be replaced while the client
    /// starts.
    /// </summary>
    internal sealed class ManifestIntegrityLease : IDisposable
    {
        /// <summary>
        /// These names are used only by IsBookkeeping, so the launcher's own files are never
        /// reported as unexpected.
        /// </summary>
        private const string StateFile = "update_state.json";
        private const string CacheFile = "hash_cache.json";
        private const string TransactionFolder = "update_tx/";

        private readonly List<FileStream> _streams;

        private ManifestIntegrityLease(List<FileStream> streams)
        {
            _streams = streams;
        }

        /// <summary>
        /// Sorted relative names of the files under clientFolder that the manifest does not list,
        /// the launcher's own bookkeeping left out.
        /// </summary>
        public static List<string> FindUnexpectedFiles(string clientFolder, IEnumerable<CoreGlobals.FileEntry> files)
        {
            var unexpected = new List<string>();
            if (string.IsNullOrEmpty(clientFolder) || !Directory.Exists(clientFolder))
                return unexpected;
            // Manifest names that fail normalization are left out of the set, so a file on disk
            // under such a name is reported as unexpected.
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                string normalized;
                string error;
                if (ManifestPath.TryNormalize(file.Name, out normalized, out error))
                    listed.Add(normalized);
            }
            string root = Path.GetFullPath(clientFolder);
            foreach (string path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                // Relative paths use '/' to match the normalized manifest names, so Data\a.bin
                // under the root becomes Data/a.bin.
                string relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                if (!listed.Contains(relative) && !IsBookkeeping(relative))
                    unexpected.Add(relative);
            }
            unexpected.Sort(StringComparer.OrdinalIgnoreCase);
            return unexpected;
        }

        private static bool IsBookkeeping(string relative)
        {
            var ignoreCase = StringComparison.OrdinalIgnoreCase;
            // Skips anything under update_tx/, the state file, temporary files such as
            // update_state.json.42.tmp, and the cache file and its .tmp copy.
            return relative.StartsWith(TransactionFolder, ignoreCase)
                || relative.Equals(StateFile, ignoreCase)
                || (relative.StartsWith(StateFile + ".", ignoreCase) && relative.EndsWith(".tmp", ignoreCase))
                || relative.Equals(CacheFile, ignoreCase)
                || relative.Equals(CacheFile + ".tmp", ignoreCase);
        }

        public static ManifestIntegrityLease Acquire(string clientFolder, IEnumerable<CoreGlobals.FileEntry> files, bool checkUnexpected)
        {
            var streams = new List<FileStream>();
            try
            {
                foreach (var file in files)
                {
                    string path = ManifestPath.ResolveInside(clientFolder, file.Name);
                    if (!File.Exists(path))
                        throw new InvalidDataException("Arquivo ausente: " + file.Name);
                    // FileShare.Read admits other readers but shares neither write nor delete
                    // access while this stream stays open.
                    var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // The stream is added before the size check, so a file with the wrong size is
                    // also closed by the catch.
                    streams.Add(stream);
                    if (stream.Length != file.Size)
                        throw new InvalidDataException("Tamanho divergente: " + file.Name);
                }
                if (checkUnexpected)
                {
                    var unexpected = FindUnexpectedFiles(clientFolder, files);
                    if (unexpected.Count > 0)
                        throw new InvalidDataException("Arquivos nao publicados: " + string.Join(", ", unexpected));
                }
                // The open streams now belong to the lease and stay open until Dispose.
                return new ManifestIntegrityLease(streams);
            }
            catch
            {
                foreach (var stream in streams)
                    stream.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            foreach (var stream in _streams)
                stream.Dispose();
            // Clearing the list turns a second Dispose into a no-op.
            _streams.Clear();
        }
    }
}
