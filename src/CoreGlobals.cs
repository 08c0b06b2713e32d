/*
 * Holds the core's process-wide state as static members. The static constructor reads
 * launcher.json from the application's base directory once. When that file is missing or invalid,
 * it logs the error and leaves the URLs null and the server list empty. The other properties and
 * lists carry the current server's patch-list results and the pending-update summary, which other
 * parts of the core write and read. The helpers resolve the per-user app folder and the current
 * server's client folder and executable, enable TLS 1.2 and 1.3, and move the folder of the former
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// Process-wide state of the core: the launcher.json settings, read once, and everything derived
    /// from the current server's patch list.
    /// </summary>
    internal static class CoreGlobals
    {
        private const string ConfigFileName = "launcher.json";
        private const string AppFolderName = "OmegaLauncher";
        private const string OldAppFolderName = "ZalveTecLauncher";

        public class FileEntry
        {
            public string Name { get; set; }
            public long Size { get; set; }
            /// <summary>CRC-32 of the file as hex.</summary>
            public string Hash { get; set; }
        }

        private sealed class LauncherConfig
        {
            public string ServerListUrl { get; set; }
            public string LauncherUpdateUrl { get; set; }
            public string ChangelogUrl { get; set; }
            public List<ServerDefinition> Servers { get; set; }
        }

        public static LauncherSettings Settings { get; set; }
        public static string ServerListUrl { get; set; }
        public static string LauncherUpdateUrl { get; set; }
        public static string ChangelogUrl { get; set; }
        /// <summary>The servers listed in launcher.json; ServerRegistry starts from them.</summary>
        internal static List<ServerDefinition> ConfiguredServers { get; private set; }

        public static bool ManifestValid { get; set; }
        public static bool ManifestIsDelta { get; set; }
        public static string ManifestError { get; set; } = string.Empty;
        public static string ClientDownloadUrl { get; set; } = string.Empty;
        public static int PatchUpdateVersion { get; set; }
        public static string PatchListHash { get; set; } = string.Empty;
        public static long CompleteSize { get; set; }
        public static long FullSize { get; set; }
        public static int PendingFileCount { get; set; }
        public static long PendingBytes { get; set; }
        public static int PendingRemovalCount { get; set; }
        /// <summary>
        /// Set when the next full install must wipe the client folder first; ClientDownloader
        /// clears it after a successful extraction.
        /// </summary>
        public static bool PendingCleanInstall { get; set; }

        /// <summary>
        /// Files holds the patch list's entries. OldFiles names the divergent ones, which
        /// FileDownloader downloads from Files, and RemovedFiles names files to delete from the
        /// client folder when present.
        /// </summary>
        public static readonly List<FileEntry> Files = new List<FileEntry>();
        public static readonly List<string> RemovedFiles = new List<string>();
        public static readonly List<string> OldFiles = new List<string>();

        /// <summary>
        /// Runs once, on the first use of any member. A read or parse failure is logged and
        /// replaced by an empty config, so the type still initialises and the rest of the core runs
        /// without servers.
        /// </summary>
        static CoreGlobals()
        {
            LauncherConfig config = null;
            try
            {
                // DeserializeObject can also return null, for example for a file containing only
                // "null"; the ?? below covers that case too.
                config = Newtonsoft.Json.JsonConvert.DeserializeObject<LauncherConfig>(
                    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, ConfigFileName)));
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log("Config", ConfigFileName + " nao pode ser lido: " + ex.Message);
            }
            config = config ?? new LauncherConfig();
            ServerListUrl = config.ServerListUrl;
            LauncherUpdateUrl = config.LauncherUpdateUrl;
            ChangelogUrl = config.ChangelogUrl;
            ConfiguredServers = config.Servers ?? new List<ServerDefinition>();
        }

        /// <summary>
        /// Resets only the pending counters; the file lists and manifest fields keep their values.
        /// </summary>
        public static void ClearPendingSummary()
        {
            PendingFileCount = 0;
            PendingBytes = 0;
            PendingRemovalCount = 0;
        }

        private static string LocalAppData()
        {
            // DoNotVerify returns the path even when the folder does not exist yet; GetAppFolder
            // creates it.
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.DoNotVerify);
        }

        public static string GetAppFolder()
        {
            string folder = Path.Combine(LocalAppData(), AppFolderName);
            // CreateDirectory does nothing when the folder exists, so every call both resolves the
            // folder and makes sure it is there.
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string GetClientFolder()
        {
            // Both getters return null when ServerRegistry has no current server, and
            // ClientDownloader checks for that null.
            var server = ServerRegistry.Current;
            return server != null ? server.ClientFolder : null;
        }

        public static string GetClientExecutable()
        {
            var server = ServerRegistry.Current;
            return server != null ? server.ClientExecutable : null;
        }

        public static void ConfigurarHttps()
        {
            // OR-ing keeps any protocols already enabled and adds TLS 1.2 and 1.3.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        }

        /// <summary>
        /// Moves the app folder of the launcher's former name to the current one, only when the old
        /// one exists and the new one does not.
        /// </summary>
        public static void MigrarPastaAntiga()
        {
            try
            {
                string oldFolder = Path.Combine(LocalAppData(), OldAppFolderName);
                string newFolder = Path.Combine(LocalAppData(), AppFolderName);
                // When both folders exist, the new one is kept and the old one is left as it is,
                // not merged.
                if (!Directory.Exists(oldFolder) || Directory.Exists(newFolder))
                    return;
                Directory.Move(oldFolder, newFolder);
                CoreDiagnostics.Log("Migracao", "pasta " + oldFolder + " movida para " + newFolder);
            }
            catch (Exception ex)
            {
                // A failure is only logged, so the caller continues and the new folder is created
                // empty on first use.
                CoreDiagnostics.Log("Migracao", "pasta antiga nao foi movida: " + ex.Message);
            }
        }
    }
}
