/*
 * Covers installing the client from a zipped package, in three cases. A first install runs when no
 * client exists. A package entry that would land outside the client folder is refused. When the
 * remote version changes, the core chooses between a package install and file-by-file updates.
 * TestHost publishes the list and the zip, and the core is driven through StartAsync, RefreshAsync
 * and the download and apply calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace OmegaLauncher.Core.Tests
{
    public class PackageTests
    {
        [Fact]
        public async Task AMissingClientIsInstalledFromThePackage()
        {
            using (var host = new TestHost())
            {
                host.PublishPackage(host.Publish("2.2.0", 7, TestHost.Client), TestHost.Client);
                // A file left from an earlier install shows that the package replaces the folder's
                // content rather than merging into it.
                TestHost.Write(host.ClientFolder, "left-over.txt", "from an old install");
                var downloadShown = new List<bool>();
                host.Core.ShowDownloadRequested += (sender, visible) => downloadShown.Add(visible);
                string savedVersion = null;
                host.Core.SaveClientVersionRequested += (sender, version) => savedVersion = version;

                await host.Core.StartAsync();
                // With no client installed, the start reports the full-client status and asks for
                // the download view to be shown.
                Assert.Contains("NEEDFULLCLIENT", host.Statuses);
                Assert.True(downloadShown[downloadShown.Count - 1]);

                Assert.True(await host.Core.DownloadFullClientAsync());
                Assert.Equal("game data v1", File.ReadAllText(Path.Combine(host.ClientFolder, "data/game.dat")));
                Assert.False(File.Exists(Path.Combine(host.ClientFolder, "left-over.txt")));
                Assert.True(host.PlayShown[host.PlayShown.Count - 1]);
                Assert.Equal("2.2.0", savedVersion);
                Assert.Empty(host.Errors);
            }
        }

        [Fact]
        public async Task APackageEntryOutsideTheClientFolderFailsTheInstall()
        {
            using (var host = new TestHost())
            {
                var files = new Dictionary<string, string>(TestHost.Client) { { "../evil.txt", "escaped" } };
                host.PublishPackage(host.Publish("2.2.0", 7, TestHost.Client), files);
                await host.Core.StartAsync();

                // The zip also holds an entry named ../evil.txt, so the install fails as a whole.
                // Nothing is written beside the client folder, and not even the valid executable
                // is left in it.
                Assert.False(await host.Core.DownloadFullClientAsync());
                Assert.Equal("Erro de Download", Assert.Single(host.Errors).Title);
                Assert.False(File.Exists(Path.Combine(host.ClientFolder, "..", "evil.txt")));
                Assert.False(File.Exists(host.Core.CurrentServer.ClientExecutable));
            }
        }

        [Fact]
        public async Task AMinorVersionIsInstalledFromThePackageAndAPatchVersionIsIncremental()
        {
            // The host sets the local version to 2.2.0, so a 2.2.5 list is a patch step and
            // therefore incremental.
            using (var host = new TestHost("2.2.0"))
            {
                host.Install(TestHost.Client);
                host.Publish("2.2.5", 8, TestHost.Client);
                await host.Core.RefreshAsync();
                Assert.True(host.Core.CheckIncrementalVersionUpdate());
                Assert.False(host.Core.CheckMinorVersionUpdate());

                var next = new Dictionary<string, string>(TestHost.Client) { ["data/game.dat"] = "game data v2.3" };
                var list = host.Publish("2.3.0", 9, next);
                await host.Core.RefreshAsync();
                Assert.True(host.Core.CheckIncrementalVersionUpdate()); // no package: the files come one by one
                // Adding the package to the same 2.3.0 list turns the minor step into a package
                // install. ApplyIncrementalUpdate then completes it, reporting 2.3.0 and writing
                // the new content.
                host.PublishPackage(list, next);
                await host.Core.RefreshAsync();
                Assert.True(host.Core.CheckMinorVersionUpdate());
                Assert.False(host.Core.CheckIncrementalVersionUpdate());
                string completed = null;
                host.Core.IncrementalUpdateCompleted += (sender, version) => completed = version;

                Assert.True(await host.Core.ApplyIncrementalUpdate());
                Assert.Equal("2.3.0", completed);
                Assert.Equal("game data v2.3", File.ReadAllText(Path.Combine(host.ClientFolder, "data/game.dat")));
            }
        }
    }
}
