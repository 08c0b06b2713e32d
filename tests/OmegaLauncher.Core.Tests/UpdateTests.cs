/*
 * Drives file-by-file updates end to end through StartAsync and ApplyPendingUpdateAsync. It checks
 * which files are pending, how they are downloaded, hash-checked and applied, and how a removal
 * listed by the server is honoured. It also checks how a failure or an interrupted run is rolled
 * back through the update_tx folder. Further tests cover refusing a list with a traversal name,
 * the full-list rule for unpublished files, resetting the recorded version, and a forced full
 * verification that rehashes files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OmegaLauncher.Core.Tests
{
    public class UpdateTests
    {
        [Fact]
        public async Task PendingFilesAreOfferedAppliedAndThenUpToDate()
        {
            using (var host = new TestHost())
            {
                var list = host.Publish("2.2.0", 7, TestHost.Client);
                // old.dat is listed as removed, so the apply deletes it, but it does not count as
                // a pending file.
                list["Removed"] = new JArray("old.dat");
                host.WriteList(list);
                host.Install(TestHost.Client);
                TestHost.Write(host.ClientFolder, "data/game.dat", "stale");
                File.Delete(Path.Combine(host.ClientFolder, "readme.txt"));
                TestHost.Write(host.ClientFolder, "old.dat", "removed upstream");
                var updateShown = new List<bool>();
                host.Core.ShowUpdateRequested += (sender, visible) => updateShown.Add(visible);
                int ready = 0;
                host.Core.FilesReady += (sender, e) => ready++;

                await host.Core.StartAsync();
                Assert.True(updateShown[updateShown.Count - 1]);
                // Two files are pending, the stale game.dat and the missing readme.txt, and 19 B
                // is their published sizes, 12 plus 7.
                Assert.Equal(2, host.Core.PendingFileCount);
                Assert.Equal("2 arquivo(s) pendente(s), 19 B", host.Core.PendingSummary);
                Assert.Equal(UpdateAction.Incremental, host.Core.DecideActionFromLastCheck());
                Assert.True(host.Core.AnyFileMissing());
                Assert.True(host.Core.AreFilesOutdated());

                // A successful apply restores both files and deletes old.dat. It also writes
                // update_state.json, raises FilesReady once and asks for the play view.
                Assert.True(await host.Core.ApplyPendingUpdateAsync());
                Assert.Equal("game data v1", File.ReadAllText(Path.Combine(host.ClientFolder, "data/game.dat")));
                Assert.Equal("leia-me", File.ReadAllText(Path.Combine(host.ClientFolder, "readme.txt")));
                Assert.False(File.Exists(Path.Combine(host.ClientFolder, "old.dat")));
                Assert.True(File.Exists(Path.Combine(host.ClientFolder, "update_state.json")));
                Assert.Equal(1, ready);
                Assert.True(host.PlayShown[host.PlayShown.Count - 1]);
                Assert.Empty(host.Errors);
                Assert.Equal(UpdateAction.Normal, host.Core.DecideAction());
                Assert.False(host.Core.AreFilesOutdated());

                // A second start finds nothing pending yet still raises FilesReady, bringing the
                // count to two.
                await host.Core.StartAsync();
                Assert.Equal(0, host.Core.PendingFileCount);
                Assert.Equal(2, ready);
            }
        }

        [Fact]
        public async Task ADownloadThatDoesNotMatchItsHashChangesNothing()
        {
            using (var host = new TestHost())
            {
                host.Publish("2.2.0", 7, TestHost.Client);
                host.Install(TestHost.Client);
                TestHost.Write(host.ClientFolder, "readme.txt", "old text");
                // The served readme now differs from the content the list's hash was taken from,
                // so the download fails its check.
                TestHost.Write(Path.Combine(host.Site, "omega"), "readme.txt", "corrupt");
                await host.Core.StartAsync();
                var before = host.Snapshot();

                Assert.False(await host.Core.ApplyPendingUpdateAsync());
                Assert.Contains(host.Errors, e => e.Title == "Erro de Download");
                // The failed apply leaves every client file as it was and removes its transaction
                // folder.
                Assert.Equal(before, host.Snapshot());
                Assert.False(Directory.Exists(Path.Combine(host.ClientFolder, "update_tx")));
            }
        }

        [Fact]
        public async Task AnInterruptedTransactionIsRolledBackOnStart()
        {
            using (var host = new TestHost())
            {
                host.Publish("2.2.0", 7, TestHost.Client);
                host.Install(TestHost.Client);
                string transaction = Path.Combine(host.ClientFolder, "update_tx");
                // Builds the journal of an interrupted apply: data/game.dat had an original, saved
                // under backup, while added.dat was new. The start copies the backup back, deletes
                // the new file, removes update_tx and then offers play.
                TestHost.Write(transaction, "journal.json",
                    "[{\"Name\":\"data/game.dat\",\"HadOriginal\":true},{\"Name\":\"added.dat\",\"HadOriginal\":false}]");
                TestHost.Write(transaction, "backup/data/game.dat", "game data v1");
                TestHost.Write(host.ClientFolder, "data/game.dat", "half applied");
                TestHost.Write(host.ClientFolder, "added.dat", "new file");

                await host.Core.StartAsync();
                Assert.Equal("game data v1", File.ReadAllText(Path.Combine(host.ClientFolder, "data/game.dat")));
                Assert.False(File.Exists(Path.Combine(host.ClientFolder, "added.dat")));
                Assert.False(Directory.Exists(transaction));
                Assert.True(host.PlayShown[host.PlayShown.Count - 1]);
            }
        }

        [Fact]
        public async Task AListWithATraversalNameIsRefused()
        {
            using (var host = new TestHost())
            {
                var list = host.Publish("2.2.0", 7, TestHost.Client);
                ((JArray)list["Files"]).Add(new JObject { ["Name"] = "../x", ["Size"] = 1, ["Hash"] = "00000000" });
                host.WriteList(list);

                // One traversal name makes the whole list invalid: no files are kept, and a single
                // error carries a message naming the entry.
                await host.Core.StartAsync();
                Assert.False(CoreGlobals.ManifestValid);
                Assert.Empty(CoreGlobals.Files);
                Assert.Contains("../x", CoreGlobals.ManifestError);
                Assert.Equal(CoreGlobals.ManifestError, Assert.Single(host.Errors).Message);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task AnUnpublishedFileBlocksOnlyUnderAFullList(bool delta)
        {
            using (var host = new TestHost())
            {
                var list = host.Publish("2.2.0", 7, TestHost.Client);
                // Delta marks the list as partial. With a full list the extra mods/cheat.dll
                // counts as unpublished and fails the apply. With a delta list it is ignored.
                list["Delta"] = delta;
                host.WriteList(list);
                host.Install(TestHost.Client);
                TestHost.Write(host.ClientFolder, "mods/cheat.dll", "extra");
                TestHost.Write(host.ClientFolder, "readme.txt", "stale");

                // Under a full list the downloaded file is applied, then rolled back with the rest.
                Assert.Equal(delta, await host.Core.ApplyPendingUpdateAsync());
                // With delta true no unpublished-files error is reported; with delta false one is.
                Assert.Equal(delta, !host.Errors.Exists(e => e.Message.Contains("arquivos nao publicados")));
                Assert.Equal(delta ? "leia-me" : "stale", File.ReadAllText(Path.Combine(host.ClientFolder, "readme.txt")));
                // Either way, the update_tx folder is gone once the apply returns.
                Assert.False(Directory.Exists(Path.Combine(host.ClientFolder, "update_tx")));
            }
        }

        [Fact]
        public async Task ResettingTheInstalledVersionPlansFromIt()
        {
            using (var host = new TestHost())
            {
                host.Publish("2.2.5", 7, TestHost.Client);
                host.Install(TestHost.Client);
                await host.Core.StartAsync();
                // After the start, nothing is planned against the 2.2.5 list.
                Assert.Equal(UpdateAction.Normal, host.Core.DecideAction());

                // A two-part version is rejected with an exception. A full 2.2.0 deletes
                // update_state.json and makes 2.2.0 to 2.2.5 a patch step, so the plan becomes
                // incremental.
                Assert.Throws<ArgumentException>(() => host.Core.ResetInstalledVersion("2.2"));
                Assert.True(host.Core.ResetInstalledVersion("2.2.0"));
                Assert.False(File.Exists(Path.Combine(host.ClientFolder, "update_state.json")));
                Assert.Equal(UpdateAction.Incremental, host.Core.DecideAction());
            }
        }

        [Fact]
        public async Task AFullVerificationRehashesWhatTheStampWouldAccept()
        {
            using (var host = new TestHost())
            {
                host.Publish("2.2.0", 7, TestHost.Client);
                host.Install(TestHost.Client);
                await host.Core.StartAsync();
                // The text game data v2 has the same length as v1 and the write time is kept, so
                // only a rehash can find the change.
                TestHost.RewriteKeepingStamp(Path.Combine(host.ClientFolder, "data/game.dat"), "game data v2");
                var offered = new TaskCompletionSource<bool>();
                host.Core.ShowUpdateRequested += (sender, visible) => offered.TrySetResult(visible);

                // The verification reports through ShowUpdateRequested rather than a return value.
                // The test therefore waits up to ten seconds, and Assert.Same proves the event
                // arrived before the delay ran out.
                host.Core.ForceFullVerification();
                Assert.Same(offered.Task, await Task.WhenAny(offered.Task, Task.Delay(10000)));
                Assert.True(await offered.Task);
                Assert.Equal(1, host.Core.PendingFileCount);
            }
        }
    }
}
