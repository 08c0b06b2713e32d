/*
 * Event argument types the core raises to its host: status keys with arguments, download progress,
 * the current file, errors, a detected client version, incremental update progress, a version to
 * save, server changes, and a launcher update offer. Every property is read-only except
 * LauncherUpdateAvailableEventArgs.Cancel, which a handler sets to answer back.
 */
using System;

namespace OmegaLauncher.Core
{
    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(string key, string[] args)
        {
            Key = key;
            // A null array becomes an empty one, so handlers can read Args.Length without a null
            // check, as the console host does.
            Args = args ?? new string[0];
        }

        /// <summary>Status key; CoreTexts.GetText gives its text.</summary>
        public string Key { get; }
        /// <summary>
        /// Extra values shown with the status text; the console host joins them with spaces after
        /// the key.
        /// </summary>
        public string[] Args { get; }
    }

    public class ProgressChangedEventArgs : EventArgs
    {
        public ProgressChangedEventArgs(int value, double speed, long downloadedBytes, long totalBytes)
        {
            Value = value;
            Speed = speed;
            DownloadedBytes = downloadedBytes;
            TotalBytes = totalBytes;
        }

        /// <summary>Percent, 0 to 100.</summary>
        public int Value { get; }
        /// <summary>Bytes per second.</summary>
        public double Speed { get; }
        public long DownloadedBytes { get; }
        /// <summary>
        /// May be 0 when the size is unknown. The shown raisers then report a percent of 0 (full
        /// package) or 100 (file updates) instead of dividing.
        /// </summary>
        public long TotalBytes { get; }
    }

    public class DownloadInfoChangedEventArgs : EventArgs
    {
        public DownloadInfoChangedEventArgs(string info)
        {
            Info = info;
        }

        public string Info { get; }
    }

    public class CoreErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Message comes first and title second; swapping the two arguments still compiles but
        /// shows the text as the title.
        /// </summary>
        public CoreErrorEventArgs(string message, string title)
        {
            Message = message;
            Title = title;
        }

        public string Message { get; }
        public string Title { get; }
    }

    public class ClientVersionDetectedEventArgs : EventArgs
    {
        public ClientVersionDetectedEventArgs(string clientVersion, int updateVersion)
        {
            ClientVersion = clientVersion;
            UpdateVersion = updateVersion;
        }

        public string ClientVersion { get; }
        public int UpdateVersion { get; }
    }

    public class IncrementalUpdateProgressEventArgs : EventArgs
    {
        public IncrementalUpdateProgressEventArgs(int percent, long totalBytes, string text)
        {
            Percent = percent;
            TotalBytes = totalBytes;
            Text = text;
        }

        public int Percent { get; }
        public long TotalBytes { get; }
        public string Text { get; }
    }

    public class SaveUpdateVersionEventArgs : EventArgs
    {
        public SaveUpdateVersionEventArgs(int version)
        {
            Version = version;
        }

        public int Version { get; }
    }

    public class ServerChangedEventArgs : EventArgs
    {
        public ServerChangedEventArgs(ServerDefinition server)
        {
            Server = server;
        }

        /// <summary>The new current server, or null when none is left.</summary>
        public ServerDefinition Server { get; }
    }

    public class LauncherUpdateAvailableEventArgs : EventArgs
    {
        /// <summary>
        /// One offered launcher release: version, file name, notes, size in bytes, whether it is
        /// mandatory, and its release time as text.
        /// </summary>
        public LauncherUpdateAvailableEventArgs(string version, string fileName, string notes, long sizeBytes,
            bool mandatory, string releasedAt)
        {
            Version = version;
            FileName = fileName;
            Notes = notes;
            SizeBytes = sizeBytes;
            Mandatory = mandatory;
            ReleasedAt = releasedAt;
        }

        public string Version { get; }
        public string FileName { get; }
        public string Notes { get; }
        public long SizeBytes { get; }
        public bool Mandatory { get; }
        public string ReleasedAt { get; }
        /// <summary>Set by a handler to postpone the update; ignored for a mandatory release.</summary>
        public bool Cancel { get; set; }
    }
}
