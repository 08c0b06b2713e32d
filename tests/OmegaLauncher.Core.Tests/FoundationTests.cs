/*
 * Tests the core's building blocks on their own: the version planner, server selection and
 * refresh, manifest name checks, the saved update state, the hash cache and the cross-process
 * lock. Server and manifest state live in static members such as ServerRegistry and CoreGlobals.
 * Each test therefore seeds them, then reads them back after calling the host's LauncherCore.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace OmegaLauncher.Core.Tests
{
    public class FoundationTests
    {
        /// <summary>
        /// Each row gives the local version, the remote version, whether a client is installed, and
        /// the expected action. A patch step is incremental, a minor step needs the full package,
        /// and a major step or a missing install needs a reinstall. An older remote is blocked. The
        /// long local string still plans from its 2.16.0, so 2.16.1 is incremental. A leading-zero
        /// local version and a pre-release remote both come out Normal.
        /// </summary>
        [Theory]
        [InlineData("2.2.0", "2.2.5", true, UpdateAction.Incremental)]
        [InlineData("2.2.0", "2.3.0", true, UpdateAction.FullPackage)]
        [InlineData("2.2.0", "3.0.0", true, UpdateAction.ReinstallClient)]
        [InlineData("2.2.0", "2.1.9", true, UpdateAction.Blocked)]
        [InlineData("2.2.0", "2.2.0", true, UpdateAction.Normal)]
        [InlineData("2.2.0", "2.2.5", false, UpdateAction.ReinstallClient)]
        [InlineData("Package_release: 2.16.0|update_allow: 432", "2.16.1", true, UpdateAction.Incremental)]
        [InlineData("02.1.0", "2.2.0", true, UpdateAction.Normal)]
        [InlineData("2.2.0", "2.2.0-beta", true, UpdateAction.Normal)]
        public void PlannerDecidesFromVersions(string local, string remote, bool installed, UpdateAction expected)
        {
            Assert.Equal(expected, UpdatePlanner.Decide(local, remote, installed, true));
        }

        [Fact]
        public async Task ServersAreSelectedRotatedAndRefreshed()
        {
            using (var host = new TestHost())
            {
                ServerRegistry.ApplyRemoteConfiguration(host.ServersJson("omega", "beta"));
                var changed = new List<string>();
                host.Core.ServerChanged += (sender, e) => changed.Add(e.Server.Id);
                // Seeds a valid manifest and one stale file entry, so the test can see that
                // switching server clears both.
                CoreGlobals.ManifestValid = true;
                CoreGlobals.Files.Add(new CoreGlobals.FileEntry { Name = "stale.dat" });

                Assert.True(host.Core.CanSwitchServer);
                Assert.True(host.Core.SelectServer("beta"));
                Assert.Equal("beta", host.Core.CurrentServer.Id);
                Assert.False(CoreGlobals.ManifestValid);
                Assert.Empty(CoreGlobals.Files);
                // With two servers registered, the next server after beta wraps round to omega.
                Assert.Equal("omega", host.Core.SelectNextServer().Id);
                // An unknown id returns false and raises no ServerChanged, so the recorded list
                // holds only beta, then omega.
                Assert.False(host.Core.SelectServer("unknown"));
                Assert.Equal(new[] { "beta", "omega" }, changed);
                Assert.Equal("omega", host.Core.Settings.ServerId);

                // The served list now holds only gamma. The refresh reports a change, drops omega,
                // and moves the current server and the saved setting to gamma. A second refresh of
                // the same list reports no change.
                TestHost.Write(host.Site, "servers.json", host.ServersJson("gamma"));
                Assert.True(await host.Core.RefreshServersAsync());
                Assert.Equal("gamma", Assert.Single(host.Core.AvailableServers).Id);
                Assert.Equal("gamma", host.Core.CurrentServer.Id);
                Assert.Equal("gamma", host.Core.Settings.ServerId);
                Assert.False(await host.Core.RefreshServersAsync());
            }
        }

        [Theory]
        [InlineData("../x")]
        [InlineData("/etc/passwd")]
        [InlineData("C:\\Windows\\x")]
        [InlineData("")]
        public void ManifestPathRefusesNamesThatLeaveTheFolder(string name)
        {
            string normalized;
            string error;
            // Parent traversal, a Unix absolute path, a drive-rooted path and the empty name are
            // each refused, both by TryNormalize and by ResolveInside, which throws.
            Assert.False(ManifestPath.TryNormalize(name, out normalized, out error));
            Assert.Throws<InvalidDataException>(() => ManifestPath.ResolveInside("/tmp/client", name));
        }

        [Fact]
        public void ManifestPathResolvesInsideTheFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "client");
            // Backslash separators in a manifest name resolve to nested folders joined with the
            // platform separator.
            Assert.Equal(Path.Combine(folder, "data", "game.dat"), ManifestPath.ResolveInside(folder, "data\\game.dat"));
        }

        [Fact]
        public void UpdateStateSkipsOnlyForTheSameUpdateListAndExecutable()
        {
            using (var host = new TestHost())
            {
                host.Install(TestHost.Client);
                // Records update list number 5 and the string abc. UpToDate holds only while both
                // match and the client executable still exists.
                UpdateState.Save(host.ClientFolder, 5, "2.2.0", "abc");
                Assert.True(UpdateState.UpToDate(host.ClientFolder, 5, "abc"));
                Assert.False(UpdateState.UpToDate(host.ClientFolder, 6, "abc"));
                Assert.False(UpdateState.UpToDate(host.ClientFolder, 5, "def"));
                File.Delete(host.Core.CurrentServer.ClientExecutable);
                Assert.False(UpdateState.UpToDate(host.ClientFolder, 5, "abc"));
            }
        }

        [Fact]
        public void HashCacheServesAnUnchangedFileAndRehashesAChangedOne()
        {
            using (var host = new TestHost())
            {
                string path = TestHost.Write(host.ClientFolder, "game.dat", "aaaa");
                HashCache.EnsureLoaded(host.ClientFolder);
                string first = HashCache.GetHashWithCache(path);

                // Same length and write time: the cached hash is served without reading the file.
                TestHost.RewriteKeepingStamp(path, "bbbb");
                Assert.Equal(first, HashCache.GetHashWithCache(path));

                // Moving the write time on by a minute invalidates the cached entry, so the file
                // is hashed again and the new value matches CRCProcessor's.
                File.SetLastWriteTimeUtc(path, File.GetLastWriteTimeUtc(path).AddMinutes(1));
                Assert.Equal(CRCProcessor.ComputeFileHex(path), HashCache.GetHashWithCache(path));
                Assert.NotEqual(first, HashCache.GetHashWithCache(path));
            }
        }

        [Fact]
        public async Task AnOperationHeldByAnotherProcessIsRefused()
        {
            // Takes the app folder's cross-process lock under another owner name before the core
            // runs. The refresh is then refused with a single error rather than an exception.
            using (var host = new TestHost())
            using (await CrossProcessOperationLock.AcquireAsync(CoreGlobals.GetAppFolder(), "other"))
            {
                await host.Core.RefreshAsync();
                Assert.Equal("Launcher em uso", Assert.Single(host.Errors).Title);
            }
        }
    }
}
