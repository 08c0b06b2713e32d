using System;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// Decide o que fazer quando a versao publicada difere da instalada.
    /// </summary>
    public static class UpdatePlanner
    {
        /// <summary>
        /// A missing client always means reinstall. Unparseable versions fall back to Normal,
        /// meaning a plain file check. Otherwise, for example, local 2.2.0 with remote 2.2.5 gives
        /// Incremental, remote 2.3.0 gives FullPackage (Incremental when no package URL is published),
        /// remote 3.0.0 gives ReinstallClient, and remote 2.1.9 gives Blocked.
        /// </summary>
        public static UpdateAction Decide(string localVersion, string remoteVersion,
            bool clientInstalled, bool hasPackageUrl)
        {
            if (!clientInstalled) return UpdateAction.ReinstallClient;

            int[] local = Parse(localVersion);
            int[] remote = Parse(remoteVersion);
            if (local == null || remote == null) return UpdateAction.Normal; // formato desconhecido: nao adivinha

            int cmp = Compare(remote, local);
            if (cmp < 0) return UpdateAction.Blocked;          // downgrade
            if (cmp == 0) return UpdateAction.Normal;          // igual (a lista de arquivos pode ter mudado)

            // Only reached when remote is newer, so a differing major here is always an upgrade.
            if (remote[0] != local[0]) return UpdateAction.ReinstallClient; // mudou o major
            if (remote[1] != local[1]) return hasPackageUrl ? UpdateAction.FullPackage : UpdateAction.Incremental; // mudou o minor
            return UpdateAction.Incremental;                                // so o patch
        }

        public static string Describe(UpdateAction action)
        {
            switch (action)
            {
                case UpdateAction.ReinstallClient: return "Cliente novo: baixando a instalacao completa.";
                case UpdateAction.FullPackage: return "Atualizacao grande: baixando o pacote completo.";
                case UpdateAction.Incremental: return "Atualizando os arquivos que mudaram.";
                case UpdateAction.Blocked: return "Downgrade recusado: a versao publicada e inferior a instalada.";
                default: return "Verificando os arquivos.";
            }
        }

        // Formatos aceitos: "2.2.0" ou um rotulo completo "Package_release: 2.16.0|update_allow: 432".
        internal static int[] Parse(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return null;
            string v = version.Trim();
            // Only the text before the first '|' counts, and within it only the text after the
            // last ':'. "Package_release: 2.16.0|update_allow: 432" gives "2.16.0".
            if (v.IndexOf('|') >= 0) v = v.Split('|')[0];          // corta a segunda tag
            if (v.IndexOf(':') >= 0) { string[] a = v.Split(':'); v = a[a.Length - 1]; }
            v = v.Trim();

            string[] p = v.Split('.');
            if (p.Length != 3) return null;

            int[] r = new int[3];
            for (int i = 0; i < 3; i++)
            {
                if (!int.TryParse(p[i], out int n) || n < 0 || n > 999999) return null;
                // Round-trip check rejects leading zeros, signs and padding such as "02" or "+2",
                // which int.TryParse would accept.
                if (!string.Equals(p[i], n.ToString(), StringComparison.Ordinal)) return null; // "2.2.0-beta" nao casa
                r[i] = n;
            }
            return r;
        }

        private static int Compare(int[] a, int[] b)
        {
            for (int i = 0; i < 3; i++)
            {
                if (a[i] != b[i]) return a[i] < b[i] ? -1 : 1;
            }
            return 0;
        }
    }
}
