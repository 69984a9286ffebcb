/*
 * Tests the launcher end to end against a local test site: code files checked against the release
 * list, the browser's debug port and joining a profile's running browser, choosing an address from
 * the arguments, and swapping in a newer launcher. The constructor resets the shared Site fixture,
 * so each test starts from the same data and log. The Launcher helper runs work on the UI thread
 * with On and polls with Wait, and results are read from the site log or from private fields by
 * reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using MelriRix;
using Xunit;

namespace Tests
{
    [Collection("launcher")]
    public sealed class LauncherTests
    {
        private readonly Site site;
        public LauncherTests(Site site) { this.site = site; site.Reset(); }

        /// <summary>
        /// Keeps only the name=value part of the last Set-Cookie value, so "sid=abc; Path=/" is
        /// stored as "sid=abc"; the header stays null until a cookie is stored.
        /// </summary>
        private sealed class Jar : ICookieHost
        {
            private string cookie;
            public string CookieHeader() { return cookie; }
            public void StoreCookies(string setCookie) { cookie = setCookie.Split(';')[0]; }
        }

        [Fact]
        public void CodeThatFailsItsHashIsNotKeptAndALaterReadFetchesTheChange()
        {
            Vault.Site = site.Server.Address;
            // Vault.Open reads the pack at PackPath, so the pack has to be downloaded first.
            PackStore.Download(site.Url + "pack/game.zip", (done, total) => { }, default(System.Threading.CancellationToken));
            using (var vault = Vault.Open(PackStore.PackPath, new Jar(), "tests"))
            {
                vault.EnsureCookie();
                Assert.True(vault.RefreshManifest(false));
                // The change is made after RefreshManifest, so app.js no longer matches the hash
                // in the list just read.
                string app = Path.Combine(site.Data, "releases/r1/assets/app.js");
                File.AppendAllText(app, "// changed after the list was read\n");
                vault.SyncCode(null);
                Assert.Contains("code /assets/app.js: sha256 mismatch", Site.LogText());
                // The file that failed its hash is not stored and answers 404, while client.css
                // still matches and is served.
                Assert.Equal(404, vault.Resolve("/assets/app.js").Status);
                Assert.Equal(200, vault.Resolve("/assets/client.css").Status);
                // The print is taken here so the test can show that it changes once the new app.js
                // is accepted.
                string print = vault.CodePrint();
                // A second read of the list carries the changed file's hash, so this sync stores
                // it and the served body equals the file on disk.
                Assert.True(vault.RefreshManifest(false));
                vault.SyncCode(null);
                Assert.Equal(File.ReadAllBytes(app), vault.Resolve("/assets/app.js").Body);
                Assert.NotEqual(print, vault.CodePrint());
            }
        }

        [Fact]
        public void TheBrowserTakesTheDebugPortAndARebuiltOneJoinsAProfileRunningAnEarlierReleasesOptions()
        {
            using (var launcher = new Launcher("--site", site.Url, "--debug-port", "9333"))
            {
                launcher.WaitForGame();
                Assert.EndsWith(" --remote-debugging-port=9333", launcher.Field<CoreWebView2Environment>("environment").Options.AdditionalBrowserArguments);
                // The profile's browser is left running with an earlier release's options when this one exits.
                string earlier = ((string[])typeof(LauncherForm).GetField("EarlierBrowserArgs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))[0];
                // The browser left running has the earlier options plus the same debug port, and
                // the rebuild is expected to join it.
                var running = BrowserExitsLeaving(launcher, earlier + " --remote-debugging-port=9333");
                launcher.WaitForGame();
                Assert.Contains("webview: joined the profile's browser with the options of an earlier release (1)", Site.LogText());

                // Options no release knows are refused for a few rounds; Retry starts again once that browser is gone.
                launcher.On(() => running.Close());
                // Options that no release uses should be refused until the launcher shows Retry.
                running = BrowserExitsLeaving(launcher, "--unknown");
                var retry = launcher.On(() => launcher.Form.Controls.OfType<System.Windows.Forms.Panel>().First().Controls.OfType<System.Windows.Forms.Button>().First());
                Launcher.Wait(() => launcher.On(() => retry.Visible), "the Retry button");
                // The stray browser is closed before the click, so the restart can create its own
                // browser in the profile.
                launcher.On(() => running.Close());
                launcher.On(() => retry.PerformClick());
                launcher.WaitForGame();
            }
        }

        /// <summary>
        /// On the UI thread, closes the current controller and opens a new browser in the same
        /// profile with the given options, and only then reports a browser exit, so the rebuild
        /// finds that browser already running. Returns the new controller so the caller can close
        /// it.
        /// </summary>
        private static CoreWebView2Controller BrowserExitsLeaving(Launcher launcher, string options)
        {
            var old = launcher.Controller;
            return launcher.On(() =>
            {
                old.Close();
                var browser = CoreWebView2Environment.CreateAsync(null, Installer.ProfileDir, new CoreWebView2EnvironmentOptions(options))
                    .Result.CreateCoreWebView2ControllerAsync(launcher.Form.Handle).Result;
                old.CoreWebView2.FailProcess(CoreWebView2ProcessFailedKind.BrowserProcessExited);
                return browser;
            });
        }

        [Fact]
        public void OnlyAnHttpLoopbackAddressReplacesADefaultAddress()
        {
            Assert.Equal("http://127.0.0.1:8080/", Updater.LoopbackFrom(new[] { "--site", "http://127.0.0.1:8080" }, "--site", "default"));
            Assert.Equal("default", Updater.LoopbackFrom(new[] { "--site", "http://updates.example/" }, "--site", "default"));
            Assert.Equal("default", Updater.LoopbackFrom(new[] { "--site", "https://127.0.0.1/" }, "--site", "default"));
            Assert.Equal("default", Updater.LoopbackFrom(new[] { "--site" }, "--site", "default"));
            Assert.Equal(Updater.ManifestUrl, Updater.ManifestFrom(new[] { "--site", "http://127.0.0.1/" }));
        }

        [Fact]
        public void ANewerLauncherIsSwappedInAndAFileThatDoesNotMatchTheListIsRefused()
        {
            // The finally block writes these bytes back, so the installed executable is restored
            // even if an assertion fails.
            byte[] original = File.ReadAllBytes(Installer.ExePath);
            string newer = Path.Combine(Site.Root, "newer.exe");
            byte[] patched = (byte[])original.Clone();
            // Version 9.0.0 in the exe's fixed version resource, which FileVersionInfo reads.
            int info = Enumerable.Range(0, patched.Length - 4).First(i => BitConverter.ToUInt32(patched, i) == 0xFEEF04BD);
            BitConverter.GetBytes(9 << 16).CopyTo(patched, info + 8);
            BitConverter.GetBytes(0).CopyTo(patched, info + 12);
            File.WriteAllBytes(newer, patched);
            try
            {
                using (var updates = new GameServer.Server(Site.FreePort(), site.Data, newer))
                {
                    string list = updates.Address + "update/downloads.json";
                    using (var launcher = new Launcher("--site", site.Url, "--update-manifest", list))
                        Launcher.Wait(() => launcher.On(() => launcher.Form.Text).Contains("9.0.0"), "the title to name the new version");
                    // After the swap the patched file is installed and the previous one sits
                    // beside it as .old until Finish removes it.
                    Assert.Equal(patched, File.ReadAllBytes(Installer.ExePath));
                    Assert.True(File.Exists(Installer.ExePath + ".old"));
                    Updater.Finish();
                    Assert.False(File.Exists(Installer.ExePath + ".old"));

                    // The served file no longer matches its list entry, so CheckAsync returns
                    // null, logs the mismatch and leaves the installed file untouched.
                    File.WriteAllBytes(newer, original);
                    Assert.Null(Updater.CheckAsync(list).Result);
                    Assert.Contains("failed: sha256 mismatch", File.ReadAllText(Path.Combine(Installer.DataDir, "update.log")));
                    Assert.Equal(patched, File.ReadAllBytes(Installer.ExePath));
                }
            }
            finally { File.WriteAllBytes(Installer.ExePath, original); }
        }
    }
}
