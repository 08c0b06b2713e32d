/*
 * Moves installed clients to a chosen install folder and checks which choices are refused. Each
 * test installs the omega client through TestHost, then calls PlanClientInstallFolderChange or
 * ChangeClientInstallFolderAsync. It then reads the folder properties, the current server's paths
 * and the recorded errors.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace OmegaLauncher.Core.Tests
{
    public class InstallFolderTests
    {
        [Fact]
        public async Task TheClientsMoveToTheChosenFolder()
        {
            using (var host = new TestHost())
            {
                host.Install(TestHost.Client);
                string oldFolder = host.ClientFolder;
                string target = Path.Combine(host.Home, "Jogos");
                int progress = 0;
                host.Core.IncrementalUpdateProgress += (sender, e) => progress++;

                var plan = host.Core.PlanClientInstallFolderChange(target);
                Assert.Equal(new[] { "omega" }, plan.Folders);
                // The 51 bytes are the three client files summed: the 32-character script, 12 for
                // game.dat and 7 for readme.txt.
                Assert.Equal(51, plan.Bytes);
                // The trailing separator is accepted and dropped, since the stored folder then
                // equals the target without it.
                Assert.True(await host.Core.ChangeClientInstallFolderAsync(target + "/"));
                Assert.True(progress > 0);
                Assert.Equal("game data v1", File.ReadAllText(Path.Combine(target, "omega", "data", "game.dat")));
                Assert.False(Directory.Exists(oldFolder));
                Assert.Equal(target, host.Core.ClientInstallFolder);
                Assert.True(host.Core.HasCustomClientInstallFolder);
                Assert.Equal(Path.Combine(target, "omega"), host.Core.CurrentServer.ClientFolder);
                // A new core built with fresh settings also reports the target, so the choice is
                // kept outside the settings object passed in.
                Assert.Equal(target, new LauncherCore(new LauncherSettings()).ClientInstallFolder);
                Assert.Empty(host.Errors);
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("clientes/relativo")]
        public async Task ABlankOrRelativeFolderIsRefused(string candidate)
        {
            using (var host = new TestHost())
            {
                // The empty string and a relative path are both refused with an error, and no
                // custom folder is recorded.
                Assert.False(await host.Core.ChangeClientInstallFolderAsync(candidate));
                Assert.Equal("Pasta de instalacao", Assert.Single(host.Errors).Title);
                Assert.False(host.Core.HasCustomClientInstallFolder);
            }
        }

        [Fact]
        public async Task TheCurrentFolderAgainMovesNothing()
        {
            using (var host = new TestHost())
            {
                host.Install(TestHost.Client);
                // Choosing the default folder again succeeds without moving the client and leaves
                // no custom folder set.
                Assert.True(await host.Core.ChangeClientInstallFolderAsync(host.Core.DefaultClientInstallFolder));
                Assert.True(File.Exists(host.Core.CurrentServer.ClientExecutable));
                Assert.False(host.Core.HasCustomClientInstallFolder);
            }
        }

        [Fact]
        public async Task ATargetHoldingTheSameFolderLeavesTheClientInPlace()
        {
            using (var host = new TestHost())
            {
                host.Install(TestHost.Client);
                string target = Path.Combine(host.Home, "Jogos");
                // The target already holds a folder named like the server, with a file of its own.
                // The move is therefore refused, and the client and the install folder stay where
                // they were.
                TestHost.Write(Path.Combine(target, "omega"), "other.txt", "not ours");

                Assert.False(await host.Core.ChangeClientInstallFolderAsync(target));
                Assert.Equal("Pasta de instalacao", Assert.Single(host.Errors).Title);
                Assert.True(File.Exists(host.Core.CurrentServer.ClientExecutable));
                Assert.Equal(host.Core.DefaultClientInstallFolder, host.Core.ClientInstallFolder);
            }
        }
    }
}
