namespace OmegaLauncher.Core
{
    /// <summary>
    /// What the host stores between runs and hands to LauncherCore.
    /// </summary>
    public class LauncherSettings
    {
        public string LocalClientVersion { get; set; }
        public int LocalUpdateVersion { get; set; }
        public string ServerId { get; set; }
    }
}
