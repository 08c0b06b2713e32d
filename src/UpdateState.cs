/*
 * Writes to the client folder the update version, the client version, the file-list hash, a UTC
 * timestamp and a path-to-hash snapshot of the loaded manifest, and reads them back to tell
 * whether the current remote state was already applied. Load and Clear log failures and return
 * quietly. Save throws an IOException so that callers know the marker was not written. UpToDate
 * requires a positive remote version, a matching version and list hash, and an existing client
 * executable.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// Marca local da ultima atualizacao aplicada com sucesso (update_state.json
    /// na pasta do cliente). E o que permite o pulo inteligente: com a mesma
    /// updateversion e a lista de arquivos inalterada, o verificador de CRC
    /// inteiro nao precisa rodar de novo.
    /// </summary>
    public sealed class UpdateState
    {
        private const string FileName = "update_state.json";

        public int UpdateVersion { get; set; }
        public string ClientVersion { get; set; }
        public string ListHash { get; set; } // hash da lista de arquivos aplicada
        public string AppliedAt { get; set; }
        /// <summary>
        /// Save builds the keys as manifest paths passed through ManifestPath.TryNormalize, using a
        /// case-insensitive comparer; the values are lowercase hashes.
        /// </summary>
        public Dictionary<string, string> Files { get; set; }

        private static string PathFor(string clientFolder)
        {
            return Path.Combine(clientFolder, FileName);
        }

        internal static string PathForInternal(string clientFolder) => PathFor(clientFolder);

        public static UpdateState Load(string clientFolder)
        {
            if (string.IsNullOrEmpty(clientFolder))
                return null;
            try
            {
                ManifestPath.EnsureNoReparsePoints(clientFolder);
                string p = PathFor(clientFolder);
                if (!File.Exists(p))
                    return null;
                ManifestPath.EnsureNoReparsePoints(p);
                // Parse errors also land in the catch, so a corrupt file reads the same as a
                // missing one: null, which UpToDate treats as not up to date.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<UpdateState>(File.ReadAllText(p));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[UpdateState] Erro ao ler: " + ex.Message);
                return null;
            }
        }

        /// <summary>Marca update_state.json como aplicado (atomico: .tmp + File.Replace).</summary>
        public static void Save(string clientFolder, int updateVersion, string clientVersion, string listHash)
        {
            // A missing folder makes the method return without writing or throwing, unlike
            // failures later in this method.
            if (string.IsNullOrEmpty(clientFolder) || !Directory.Exists(clientFolder))
                return;
            // The snapshot reads the global manifest at this moment, so Save must run while the
            // manifest for the update just applied is still loaded.
            var state = new UpdateState
            {
                UpdateVersion = updateVersion,
                ClientVersion = clientVersion ?? string.Empty,
                ListHash = listHash ?? string.Empty,
                AppliedAt = DateTime.UtcNow.ToString("o"),
                Files = SnapshotCurrentManifest()
            };
            string tempPath = null;
            try
            {
                ManifestPath.EnsureNoReparsePoints(clientFolder);
                string targetPath = PathFor(clientFolder);
                // Giving each call a unique name, together with FileMode.CreateNew, keeps this
                // write from landing in another save's temporary file.
                tempPath = targetPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Encoded without a byte order mark.
                byte[] data = new System.Text.UTF8Encoding(false).GetBytes(
                    Newtonsoft.Json.JsonConvert.SerializeObject(state, Newtonsoft.Json.Formatting.Indented));
                // Write-through plus Flush(true) pushes the bytes to disk, and the swap below
                // happens only after that.
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(data, 0, data.Length);
                    stream.Flush(true);
                }
                // File.Replace needs an existing destination, so the first save uses Move instead.
                // No backup copy is kept.
                if (File.Exists(targetPath))
                    File.Replace(tempPath, targetPath, null, true);
                else
                    File.Move(tempPath, targetPath);
                CoreDiagnostics.Log("State", "update " + updateVersion + " marcado como aplicado");
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("State", "erro ao gravar: " + ex.Message);
                try
                {
                    // Melhor esforco: remove o .tmp orfao
                    if (!string.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                }
                // Rethrown wrapped in an IOException so that a failed marker write is not mistaken
                // for success.
                throw new IOException("Nao foi possivel persistir o manifesto aplicado com seguranca.", ex);
            }
        }

        // Fotografa as chaves do manifesto atual (path canonico -> hash)
        private static Dictionary<string, string> SnapshotCurrentManifest()
        {
            // Returns an empty map when the manifest is invalid or absent. Names that fail
            // normalization are skipped, a null hash becomes an empty string, and names that
            // collide after normalization keep the last hash.
            var snapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!CoreGlobals.ManifestValid || CoreGlobals.Files == null)
                return snapshot;
            foreach (var item in CoreGlobals.Files)
            {
                if (ManifestPath.TryNormalize(item.Name, out string normalized, out _))
                    snapshot[normalized] = (item.Hash ?? string.Empty).ToLowerInvariant();
            }
            return snapshot;
        }

        public static void Clear(string clientFolder)
        {
            if (string.IsNullOrEmpty(clientFolder))
                return;
            try
            {
                ManifestPath.EnsureNoReparsePoints(clientFolder);
                string p = PathFor(clientFolder);
                if (File.Exists(p))
                    File.Delete(p);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[UpdateState] Erro ao limpar: " + ex.Message);
            }
        }

        public static bool UpToDate(string clientFolder, int remoteUpdateVersion, string listHash)
        {
            // A non-positive remote version or an empty list hash never counts as up to date. For
            // example, a saved version 432 with hash H matches only a remote version 432 with
            // exactly H, case included.
            if (remoteUpdateVersion <= 0 || string.IsNullOrEmpty(listHash))
                return false;
            UpdateState state = Load(clientFolder);
            if (state == null)
                return false;
            if (state.UpdateVersion != remoteUpdateVersion)
                return false;
            if (!string.Equals(state.ListHash, listHash, StringComparison.Ordinal))
                return false;
            // O executavel tem que existir
            string exe = CoreGlobals.GetClientExecutable();
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                return false;
            return true;
        }
    }
}
