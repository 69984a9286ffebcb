/*
 * End-to-end xUnit tests that run the launcher through the Launcher harness against the local
 * sample site and check what it does: a first run downloads the pack and shows the game page, a
 * later run works from the saved release list and reclaims old code, an unreachable site leaves
 * Retry showing, a damaged pack or a missing browser runtime closes the window, and the window
 * placement is saved and restored. All tests share the "launcher" collection, so they run one
 * after another with one Site.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using MelriRix;
using Xunit;

namespace Tests
{
    [Collection("launcher")]
    public sealed class BootTests
    {
        private readonly Site site;
        /// <summary>
        /// xUnit builds a new instance for each test, so Reset runs before every test and each one
        /// starts as a new user with only the sample releases.
        /// </summary>
        public BootTests(Site site) { this.site = site; site.Reset(); }

        [Fact]
        public void FirstRunDownloadsThePackUpdatesTheCodeAndShowsTheGame()
        {
            using (var launcher = new Launcher("--site", site.Url))
            {
                launcher.WaitForGame();
                Assert.True(PackStore.Ready);
                // DocumentText belongs to a control on the UI thread, so it is read through On,
                // which runs the read there.
                Assert.Contains("Sample game page", launcher.On(() => launcher.Web.DocumentText));
                string log = Site.LogText();
                Assert.Contains("page r1 ", log);
                Assert.Contains("keep awake ", log);
                // The release list is only served to the session that Vault asked for and handed to the WebView.
                Assert.Contains(site.Server.Seen, l => l.StartsWith("GET /api/releases -> 200"));
                Assert.Contains(site.Server.Seen, l => l.StartsWith("GET /code/r1/assets/app.js -> 200"));
                var web = launcher.Web;
                // The session cookie must reach the WebView's cookie store for the release list
                // request to succeed.
                Assert.Contains(launcher.On(() => web.CookieManager.GetCookiesAsync("https://play.melririx.com")).Result, c => c.Name == "session");
            }
        }

        [Fact]
        public void WithTheSiteGoneTheSavedListServesThePageAndOldCodeIsReclaimed()
        {
            using (var launcher = new Launcher("--site", site.Url)) launcher.WaitForGame();
            // Stored code files are named by the lowercase hex SHA-256 of their content, which Sha
            // computes the same way, so this is r1's app.js in the store.
            string oldApp = Path.Combine(Installer.DataDir, "code", Sha(Path.Combine(site.Data, "releases/r1/assets/app.js")));
            Assert.True(File.Exists(oldApp));
            // r2 is a copy of r1 with one line appended to app.js, so its hash differs and r1's
            // stored app.js is no longer referenced by the newest release.
            Site.Copy(Path.Combine(site.Data, "releases/r1"), Path.Combine(site.Data, "releases/r2"));
            File.AppendAllText(Path.Combine(site.Data, "releases/r2/assets/app.js"), "// r2\n");
            using (var launcher = new Launcher("--site", site.Url))
            {
                launcher.WaitForGame();
                Launcher.Wait(() => !File.Exists(oldApp), "the old release's code to be reclaimed");
            }
            // The last field of the last " page r2 " log line is kept so the offline run can be
            // checked for an identical line.
            string served = Site.LogText().Split('\n').Last(l => l.Contains(" page r2 ")).Split(' ').Last().Trim();
            // A fresh free port has nothing listening on it, so this run behaves as if the site
            // were gone.
            using (var launcher = new Launcher("--site", "http://127.0.0.1:" + Site.FreePort() + "/"))
            {
                launcher.WaitForGame();
                Assert.Contains("release list: saved r2", Site.LogText());
                // Two matches: one from the online run above and one from this offline run.
                Assert.Equal(2, Site.Count(Site.LogText(), "page r2 " + served));
            }
        }

        [Fact]
        public void WithoutTheSiteTheDownloadFailsWithRetryAndNothingIsServed()
        {
            using (var launcher = new Launcher("--site", "http://127.0.0.1:" + Site.FreePort() + "/"))
            {
                var retry = launcher.On(() => launcher.Form.Controls.OfType<Panel>().First().Controls.OfType<Button>().First());
                Launcher.Wait(() => launcher.On(() => retry.Visible), "the Retry button");
                Assert.Contains("ดาวน์โหลดไฟล์เกมไม่สำเร็จ", launcher.On(() => launcher.Form.Controls.OfType<Panel>().First().Controls.OfType<Label>().First().Text));
                // With the download failed, the launcher answers page requests itself with 503
                // rather than serving anything.
                Assert.Equal(503, launcher.Request("https://play.melririx.com/assets/app.js").StatusCode);
            }
        }

        [Fact]
        public void ADamagedPackShowsTheErrorAndClosesTheWindow()
        {
            Directory.CreateDirectory(Installer.DataDir);
            // Text that is not an archive makes opening the pack fail; the launcher is expected to
            // log the exception type with a "vault: " prefix.
            File.WriteAllText(PackStore.PackPath, "not an archive");
            using (var launcher = new Launcher("--site", site.Url))
            {
                Launcher.CloseDialog();
                Launcher.Wait(() => launcher.Form.IsDisposed, "the window to close");
                Assert.Contains("vault: InvalidDataException", Site.LogText());
            }
        }

        [Fact]
        public void WithoutTheBrowserRuntimeThePromptShowsAndTheWindowCloses()
        {
            // A null BrowserVersion is how this test makes the runtime look absent; the finally
            // block restores it so later tests have a runtime again.
            CoreWebView2Environment.BrowserVersion = null;
            try
            {
                using (var launcher = new Launcher("--site", site.Url))
                {
                    Launcher.CloseDialog();
                    Launcher.Wait(() => launcher.Form.IsDisposed, "the window to close");
                    Assert.False(PackStore.Ready);
                }
            }
            finally { CoreWebView2Environment.BrowserVersion = "stand-in 1.0"; }
        }

        [Fact]
        public void PlacementIsSavedOnCloseRestoredAtStartAndAnUnusableOneIgnored()
        {
            string file = Path.Combine(Installer.DataDir, "window.txt");
            Directory.CreateDirectory(Installer.DataDir);
            // A 10 by 10 placement is treated as unusable, so the launcher starts fullscreen and,
            // on close, writes a line ending in ",1".
            File.WriteAllText(file, "100,50,10,10,0,0");
            using (var launcher = new Launcher("--site", site.Url))
                Assert.True(launcher.Field<bool>("fullscreen"));
            Assert.EndsWith(",1", File.ReadAllText(file));
            File.WriteAllText(file, "100,50,800,600,0,0");
            using (var launcher = new Launcher("--site", site.Url))
            {
                Assert.False(launcher.Field<bool>("fullscreen"));
                Assert.Equal(new Rectangle(100, 50, 800, 600), launcher.On(() => launcher.Form.Bounds));
            }
            // A usable placement closed without changes is written back exactly as it was read.
            Assert.Equal("100,50,800,600,0,0", File.ReadAllText(file));
        }

        /// <summary>
        /// Returns the file's SHA-256 as lowercase hex, two characters per byte.
        /// </summary>
        internal static string Sha(string file)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return string.Concat(sha.ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("x2")));
        }
    }
}
