/*
 * Tests the launcher's own update: reading a release description from the test site, downloading
 * the file, checking its size, and swapping it over the installed copy. It also checks when a
 * cancel is honoured and when it is ignored. PublishRelease resets the installed copy before each
 * scenario. The changelog download and the desktop shortcut are checked too.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OmegaLauncher.Core.Tests
{
    public class LauncherReleaseTests
    {
        private const string FileName = "OmegaTestLauncher.bin";

        /// <summary>
        /// The copy the core replaces lives in AppContext.BaseDirectory, the test's own output
        /// folder.
        /// </summary>
        private static string Installed => Path.Combine(AppContext.BaseDirectory, FileName);

        /// <summary>Serves release 2.1.0 and its file, and puts the current file beside the library.</summary>
        private static void PublishRelease(TestHost host, bool mandatory, long sizeBytes = 11)
        {
            // The default size of 11 is the length of the text new version, so only a deliberately
            // different size fails the check.
            TestHost.Write(host.Site, "launcher/" + FileName, "new version");
            TestHost.Write(host.Site, "launcher/release.json", new JObject
            {
                ["Version"] = "2.1.0", ["FileName"] = FileName, ["Notes"] = "Correcoes",
                ["SizeBytes"] = sizeBytes, ["Mandatory"] = mandatory, ["ReleasedAt"] = "2026-12-01"
            }.ToString());
            // Resetting the installed text and removing the .old backup lets one test publish
            // twice and still read each result fresh.
            File.WriteAllText(Installed, "old version");
            File.Delete(Installed + ".old");
        }

        [Fact]
        public async Task ANewerReleaseIsDownloadedAndSwappedIn()
        {
            using (var host = new TestHost())
            {
                PublishRelease(host, false);
                LauncherUpdateAvailableEventArgs offered = null;
                host.Core.LauncherUpdateAvailable += (sender, e) => offered = e;

                // The running version 2.0.0 is older than release 2.1.0. The offer event fires
                // with the release fields, the new file replaces the installed one, and the
                // previous content is kept beside it as .old.
                Assert.True(await host.Core.CheckLauncherVersionAsync(new Version(2, 0, 0)));
                Assert.Equal("2.1.0", offered.Version);
                Assert.Equal(11, offered.SizeBytes);
                Assert.Equal("Correcoes", offered.Notes);
                Assert.Equal("new version", File.ReadAllText(Installed));
                Assert.Equal("old version", File.ReadAllText(Installed + ".old"));

                offered = null;
                // An equal or newer running version returns false and raises no offer.
                Assert.False(await host.Core.CheckLauncherVersionAsync(new Version(2, 1, 0)));
                Assert.False(await host.Core.CheckLauncherVersionAsync(new Version(3, 0, 0)));
                Assert.Null(offered);
            }
        }

        [Fact]
        public async Task AFileOfTheWrongSizeIsNotSwappedIn()
        {
            using (var host = new TestHost())
            {
                PublishRelease(host, false, 99);
                string failure = null;
                host.Core.LauncherUpdateFailed += (sender, message) => failure = message;

                // SizeBytes of 99 against an 11-byte download makes the update fail with a
                // message. The installed file is untouched and no .new file is left behind.
                Assert.False(await host.Core.CheckLauncherVersionAsync(new Version(2, 0, 0)));
                Assert.NotNull(failure);
                Assert.Equal("old version", File.ReadAllText(Installed));
                Assert.False(File.Exists(Installed + ".new"));
            }
        }

        [Fact]
        public async Task OnlyAnOptionalReleaseCanBeCancelledAndAMandatoryOneBlocksTheStart()
        {
            using (var host = new TestHost())
            {
                // The handler cancels every offer. The optional release obeys it, while the
                // mandatory one is installed anyway. It also marks a pending mandatory update,
                // which makes StartGameAsync refuse with an error.
                host.Core.LauncherUpdateAvailable += (sender, e) => e.Cancel = true;
                PublishRelease(host, false);
                Assert.False(await host.Core.CheckLauncherVersionAsync(new Version(2, 0, 0)));
                Assert.Equal("old version", File.ReadAllText(Installed));

                PublishRelease(host, true);
                Assert.True(await host.Core.CheckLauncherVersionAsync(new Version(2, 0, 0)));
                Assert.Equal("new version", File.ReadAllText(Installed));
                Assert.True(host.Core.MandatoryLauncherUpdatePending);
                Assert.False(await host.Core.StartGameAsync());
                Assert.Equal("Atualizacao do Launcher", Assert.Single(host.Errors).Title);
            }
        }

        [Fact]
        public async Task TheChangelogIsLoadedAndTheShortcutWritten()
        {
            using (var host = new TestHost())
            {
                TestHost.Write(host.Site, "changelog.txt", "Novidades da versao 2.1");
                Assert.Equal("Novidades da versao 2.1", await host.Core.LoadChangelogAsync());

                string exe = Path.Combine(host.Home, "OmegaLauncher.exe");
                // HOME points at the test's Home folder, so the shortcut lands in its Desktop
                // subfolder. It is an Internet shortcut whose URL is the executable's file URI and
                // whose icon is the executable path.
                host.Core.CreateDesktopShortcut(exe);
                string shortcut = File.ReadAllText(Path.Combine(host.Home, "Desktop", "OmegaLauncher.url"));
                Assert.Contains("[InternetShortcut]", shortcut);
                Assert.Contains("URL=" + new Uri(exe).AbsoluteUri, shortcut);
                Assert.Contains("IconFile=" + exe, shortcut);
            }
        }
    }
}
