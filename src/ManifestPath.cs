using System;
using System.IO;
using System.Linq;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// Turns names published in a patch list or a package into paths that stay inside the client
    /// folder.
    /// </summary>
    internal static class ManifestPath
    {
        private static readonly char[] InvalidNameChars = { '<', '>', ':', '"', '|', '?', '*' };

        /// <summary>
        /// '\' becomes '/'. Empty names, rooted or drive paths, empty, "." or ".." segments and
        /// characters Windows refuses in a file name are rejected.
        /// </summary>
        public static bool TryNormalize(string name, out string normalized, out string error)
        {
            normalized = null;
            error = null;
            if (string.IsNullOrWhiteSpace(name))
            {
                error = "nome de arquivo vazio";
                return false;
            }
            // A rooted path starts with an empty segment and a drive path has ':', so both are
            // refused below.
            string[] segments = name.Replace('\\', '/').Split('/');
            foreach (string segment in segments)
            {
                if (segment.Length == 0 || segment == "." || segment == "..")
                {
                    error = "caminho invalido: " + name;
                    return false;
                }
                if (segment.Any(c => c < 32 || InvalidNameChars.Contains(c)))
                {
                    error = "caractere invalido no nome: " + name;
                    return false;
                }
            }
            normalized = string.Join("/", segments);
            return true;
        }

        public static string ResolveInside(string folder, string name)
        {
            string normalized;
            string error;
            if (!TryNormalize(name, out normalized, out error))
                throw new InvalidDataException(error);
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            string full = Path.GetFullPath(Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("caminho fora da pasta do cliente: " + name);
            return full;
        }

        /// <summary>Throws when the path or an existing ancestor is a link.</summary>
        public static void EnsureNoReparsePoints(string path)
        {
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                var info = new FileInfo(current);
                if ((info.Exists || Directory.Exists(current) || info.LinkTarget != null)
                    && (info.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("O caminho passa por um link, recusado: " + current);
            }
        }
    }
}
