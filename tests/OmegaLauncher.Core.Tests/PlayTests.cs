/*
 * Starts the published client and checks that it runs in its own folder and is seen running, then
 * exiting. It also checks that a start repairs a modified file but refuses when an unpublished
 * file is present. The client is TestHost's shell script, which writes its working folder to
 * ran.txt and sleeps a second.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace OmegaLauncher.Core.Tests
{
    public class PlayTests
    {
        /// <summary>
        /// Polls every 50 ms for up to five seconds, then checks the condition once more, so a
        /// change in the last interval still counts.
        /// </summary>
        private static async Task<bool> WaitForAsync(System.Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < 5000)
                await Task.Delay(50);
            return condition();
        }

        [Fact]
        public async Task TheClientStartsInItsFolderAndIsSeenRunning()
        {
            using (var host = new TestHost())
            {
                host.Publish("2.2.0", 7, TestHost.Client);
                host.Install(TestHost.Client);
                string ran = Path.Combine(host.ClientFolder, "ran.txt");

                Assert.True(await host.Core.StartGameAsync());
                Assert.True(await WaitForAsync(() => File.Exists(ran) && File.ReadAllText(ran).Length > 0));
                Assert.Equal(host.ClientFolder, File.ReadAllText(ran).Trim());
                Assert.True(host.Core.IsClientRunning());
                Assert.True(host.Core.IsAnyClientRunning());
                Assert.True(await WaitForAsync(() => !host.Core.IsAnyClientRunning()));
            }
        }

        [Fact]
        public async Task TheStartRepairsAChangedFileAndRefusesAnUnpublishedOne()
        {
            using (var host = new TestHost())
            {
                host.Publish("2.2.0", 7, TestHost.Client);
                host.Install(TestHost.Client);
                await host.Core.StartAsync();
                string path = Path.Combine(host.ClientFolder, "data/game.dat");
                // The file keeps its length and write time, yet the start restores the published
                // content.
                TestHost.RewriteKeepingStamp(path, "game data v0");

                Assert.True(await host.Core.StartGameAsync());
                Assert.Equal("game data v1", File.ReadAllText(path));
                Assert.True(await WaitForAsync(() => !host.Core.IsAnyClientRunning()));

                // Deleting ran.txt first means any run after the refused start would write the
                // file again, which the check after a short wait rules out.
                File.Delete(Path.Combine(host.ClientFolder, "ran.txt"));
                TestHost.Write(host.ClientFolder, "extra.dll", "unpublished");
                Assert.False(await host.Core.StartGameAsync());
                await Task.Delay(300);
                Assert.False(File.Exists(Path.Combine(host.ClientFolder, "ran.txt")));
                Assert.False(host.Core.IsClientRunning());
            }
        }
    }
}
