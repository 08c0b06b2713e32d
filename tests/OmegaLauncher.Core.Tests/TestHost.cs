/*
 * Builds an isolated launcher for each test before its LauncherCore is created. It sets up
 * temporary home and site folders and environment variables that place app data under the home. It
 * serves the site with an HttpListener on a free loopback port, and points the global URLs and the
 * server registry at it. Publish, PublishPackage and WriteList write the patch list and files the
 * core downloads, while Install writes client files straight into the client folder. The recorded
 * error, status and play events let tests check what the core reported, and Dispose stops the
 * listener and removes both folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// The core is static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OmegaLauncher.Core.Tests
{
    /// <summary>
    /// One test's launcher: a fresh app folder (LocalApplicationData and HOME point at a temp
    /// folder), a temp folder served over HttpListener on 127.0.0.1, and the server "omega" whose
    /// ListaPatch is on that site, then a LauncherCore created as a host creates it.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>The client: its executable records its working folder, then runs a moment.</summary>
        public static readonly Dictionary<string, string> Client = new Dictionary<string, string>
        {
            { "OmegaClient", "#!/bin/sh\npwd > ran.txt\nsleep 1\n" },
            { "data/game.dat", "game data v1" },
            { "readme.txt", "leia-me" }
        };

        public readonly string Home = Directory.CreateTempSubdirectory("omega-home").FullName;
        public readonly string Site = Directory.CreateTempSubdirectory("omega-site").FullName;
        public readonly string Url;
        public readonly LauncherCore Core;
        public readonly List<CoreErrorEventArgs> Errors = new List<CoreErrorEventArgs>();
        public readonly List<string> Statuses = new List<string>();
        /// <summary>
        /// Events are appended in order, so tests read the last element for the latest state.
        /// </summary>
        public readonly List<bool> PlayShown = new List<bool>();
        private readonly HttpListener _listener = new HttpListener();

        public TestHost(string localVersion = "")
        {
            // These are set before the core is created, so its app folder and the desktop folder
            // resolve under Home.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            Environment.SetEnvironmentVariable("HOME", Home);
            // Port 0 lets the system choose a free port. The probe is then stopped so HttpListener
            // can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The serving loop runs unawaited in the background and ends when Dispose closes the
            // listener.
            Task.Run(ServeAsync);

            // These URLs are static, so each host overwrites them, and the server registry, to
            // point at its own site before the core reads them.
            CoreGlobals.ServerListUrl = Url + "servers.json";
            CoreGlobals.LauncherUpdateUrl = Url + "launcher/release.json";
            CoreGlobals.ChangelogUrl = Url + "changelog.txt";
            ServerRegistry.ApplyRemoteConfiguration(ServersJson("omega"));
            Core = new LauncherCore(new LauncherSettings { LocalClientVersion = localVersion });
            Core.ErrorOccurred += (sender, e) => Errors.Add(e);
            Core.StatusChanged += (sender, e) => Statuses.Add(e.Key);
            Core.ShowPlayRequested += (sender, visible) => PlayShown.Add(visible);
        }

        public string ClientFolder => Core.CurrentServer.ClientFolder;

        /// <summary>
        /// Each id gets its patch list under its own folder of the site, and the executable name
        /// matches the OmegaClient key of Client.
        /// </summary>
        public string ServersJson(params string[] ids)
        {
            return JsonConvert.SerializeObject(ids.Select(id => new ServerDefinition
            {
                Id = id,
                PatchListUrl = Url + id + "/ListaPatch.json",
                Folder = id,
                Executable = "OmegaClient"
            }));
        }

        /// <summary>Serves the files under omega/ and a ListaPatch listing them with sizes and CRCs.</summary>
        public JObject Publish(string version, int updateVersion, Dictionary<string, string> files)
        {
            var entries = new JArray();
            foreach (var file in files)
            {
                // Files always go under omega. Size and Hash are taken from the written file, so
                // they match what the core measures on disk.
                string path = Write(Path.Combine(Site, "omega"), file.Key, file.Value);
                entries.Add(new JObject { ["Name"] = file.Key, ["Size"] = new FileInfo(path).Length, ["Hash"] = CRCProcessor.ComputeFileHex(path) });
            }
            var list = new JObject { ["Version"] = version, ["UpdateVersion"] = updateVersion, ["Files"] = entries };
            WriteList(list);
            // The list is returned so callers can change it and serve it again with WriteList or
            // PublishPackage.
            return list;
        }

        public void WriteList(JObject list)
        {
            Write(Path.Combine(Site, "omega"), "ListaPatch.json", list.ToString());
        }

        /// <summary>Serves omega/client.zip holding the files, and points the list's ClientUrl at it.</summary>
        public void PublishPackage(JObject list, Dictionary<string, string> files)
        {
            using (var zip = ZipFile.Open(Path.Combine(Site, "omega", "client.zip"), ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(file.Key).Open()))
                        writer.Write(file.Value);
                }
            }
            // The list is written again after ClientUrl is set, so the served copy points at the
            // package.
            list["ClientUrl"] = "client.zip";
            WriteList(list);
        }

        public void Install(Dictionary<string, string> files)
        {
            foreach (var file in files)
                Write(ClientFolder, file.Key, file.Value);
        }

        /// <summary>Every file of the client folder and its text, the hash cache left out.</summary>
        public Dictionary<string, string> Snapshot()
        {
            // Keys are paths relative to the client folder, so two snapshots compare by name and
            // content.
            return Directory.EnumerateFiles(ClientFolder, "*", SearchOption.AllDirectories)
                .Where(path => Path.GetFileName(path) != "hash_cache.json")
                .ToDictionary(path => Path.GetRelativePath(ClientFolder, path), File.ReadAllText);
        }

        public static string Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            // Missing parent folders are created, so names with slashes such as data/game.dat
            // become subfolders.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Changes a file's content but not its length or write time, as a stamp or cache would miss.</summary>
        public static void RewriteKeepingStamp(string path, string text)
        {
            // The length stays the same only when the new text is as long as the old, as with aaaa
            // to bbbb or game data v1 to v0.
            var written = File.GetLastWriteTimeUtc(path);
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, written);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Once the listener is closed this call throws, which ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // The request path is unescaped, stripped of its leading slash and read from the
                // site folder. A missing file gets a 404.
                string path = Path.Combine(Site, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                if (File.Exists(path))
                {
                    byte[] data = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Closing the listener first stops the serving loop. An IOException while deleting the
            // folders is ignored, so cleanup does not fail the test.
            _listener.Close();
            try
            {
                Directory.Delete(Home, true);
                Directory.Delete(Site, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
