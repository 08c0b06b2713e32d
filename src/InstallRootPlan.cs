using System.Collections.Generic;

namespace OmegaLauncher.Core
{
    /// <summary>What moving the install folder would move.</summary>
    public class InstallRootPlan
    {
        /// <summary>Server folder names found under the current root.</summary>
        public List<string> Folders { get; } = new List<string>();
        public long Bytes { get; set; }
        public bool CrossVolume { get; set; }
        public bool IsEmpty => Folders.Count == 0;
    }
}
