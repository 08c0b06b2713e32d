using System.IO;
using Newtonsoft.Json;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// One game server as launcher.json and the remote server list describe it.
    /// </summary>
    public class ServerDefinition
    {
        public string Id { get; set; }
        public string PatchListUrl { get; set; }
        /// <summary>Folder name of this server's client under the install root.</summary>
        public string Folder { get; set; }
        public string Executable { get; set; }

        [JsonIgnore]
        public string ClientFolder => Path.Combine(ClientInstallRoot.Current, Folder);

        [JsonIgnore]
        public string ClientExecutable => Path.Combine(ClientFolder, Executable);
    }
}
