/*
 * Resolves and stores the root folder under which the servers' client folders live. Current reads
 * the saved path and falls back to Default when the file is missing, blank or unreadable. Persist
 * writes the root, or deletes the file when the root equals the default. TryValidate normalises a
 * chosen path and refuses relative paths, existing files, and paths for which
 * ManifestPath.EnsureNoReparsePoints throws. SamePath, VolumeOf and GetFreeBytes compare paths and
 * find the volume that holds one.
 */
using System;
using System.IO;
using System.Linq;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// The folder that holds every server's client folder: the app folder's clients/, unless the
    /// user chose another, saved in install_root.txt.
    /// </summary>
    internal static class ClientInstallRoot
    {
        private const string SavedRootFileName = "install_root.txt";

        public static string Default => Path.Combine(CoreGlobals.GetAppFolder(), "clients");

        public static string Current
        {
            get
            {
                try
                {
                    string saved = SavedRootFile();
                    if (File.Exists(saved))
                    {
                        // Trim drops surrounding whitespace and newlines; a file holding only
                        // whitespace counts as no saved root.
                        string root = File.ReadAllText(saved).Trim();
                        if (root.Length > 0)
                            return root;
                    }
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("InstallRoot", "pasta salva ilegivel: " + ex.Message);
                }
                return Default;
            }
        }

        /// <summary>
        /// Compared through SamePath, so a saved root that differs from the default only in letter
        /// case or a trailing separator still counts as the default.
        /// </summary>
        public static bool IsCustom => !SamePath(Current, Default);

        public static bool TryValidate(string candidate, out string normalized, out string reason)
        {
            normalized = null;
            reason = null;
            if (string.IsNullOrWhiteSpace(candidate))
            {
                reason = "Escolha uma pasta de instalacao.";
                return false;
            }
            string full;
            try
            {
                candidate = candidate.Trim();
                // Relative paths are refused instead of being resolved against the process's
                // current directory.
                if (!Path.IsPathFullyQualified(candidate))
                {
                    reason = "Informe o caminho completo da pasta de instalacao.";
                    return false;
                }
                // GetFullPath collapses segments such as "..", and the trailing separator is
                // trimmed so every accepted path has one form.
                full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
            }
            catch (Exception)
            {
                reason = "O caminho da pasta de instalacao nao e valido.";
                return false;
            }
            // A folder that does not exist yet passes; only an existing file at the path is
            // refused.
            if (File.Exists(full))
            {
                reason = "O caminho escolhido e um arquivo, nao uma pasta.";
                return false;
            }
            try
            {
                ManifestPath.EnsureNoReparsePoints(full);
            }
            catch (Exception)
            {
                reason = "A pasta de instalacao nao pode ser um link.";
                return false;
            }
            normalized = full;
            return true;
        }

        /// <summary>Full paths compared ignoring case and trailing separators.</summary>
        public static bool SamePath(string a, string b)
        {
            // Ordinal case-insensitive comparison: paths differing only in case count as equal,
            // even on a case-sensitive file system.
            return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Free bytes of the volume that holds path, -1 when unknown.</summary>
        public static long GetFreeBytes(string path)
        {
            try
            {
                var drive = VolumeOf(path);
                return drive != null ? drive.AvailableFreeSpace : -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>The drive with the longest root that holds path, or null.</summary>
        internal static DriveInfo VolumeOf(string path)
        {
            string full = Path.GetFullPath(path);
            // A drive matches when its root equals the path, or when the path starts with the root
            // plus a separator. The separator keeps "D:\Data2" from matching a root "D:\Data".
            // Ordering by root length picks the deepest mount, such as a volume mounted at
            // C:\Mount instead of C:\.
            return DriveInfo.GetDrives()
                .Where(drive => SamePath(drive.RootDirectory.FullName, full)
                    || full.StartsWith(Path.TrimEndingDirectorySeparator(drive.RootDirectory.FullName) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(drive => drive.RootDirectory.FullName.Length)
                .FirstOrDefault();
        }

        /// <summary>Creates root and saves it; saving the default removes the saved file.</summary>
        public static void Persist(string root)
        {
            // The folder is created before anything is saved, so a failure to create it leaves the
            // saved root unchanged.
            Directory.CreateDirectory(root);
            string saved = SavedRootFile();
            // File.Delete does not throw for a missing file, so resetting to the default works
            // even when nothing was saved.
            if (SamePath(root, Default))
                File.Delete(saved);
            else
                File.WriteAllText(saved, root);
        }

        private static string SavedRootFile()
        {
            return Path.Combine(CoreGlobals.GetAppFolder(), SavedRootFileName);
        }
    }
}
