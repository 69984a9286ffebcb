/*
 * Drives the release update through its cases: a page that handles updates itself, an update bar
 * while the player is in the world, a check held back while minimized, and a reload once back in
 * the lobby. The page's state arrives through world:1 and world:0 messages and through the answer
 * to the awareness script. Helpers publish a new release on the site and clear the last list
 * attempt, so a check runs on the next restore or message.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MelriRix;
using Xunit;

namespace Tests
{
    [Collection("launcher")]
    public sealed class UpdateTests
    {
        private const string Game = "https://play.melririx.com/";
        private readonly Site site;
        public UpdateTests(Site site) { this.site = site; site.Reset(); }

        /// <summary>
        /// Copies r1 and appends a line to its app.js, so the new release's code differs from r1.
        /// </summary>
        private void NewRelease(string name)
        {
            Site.Copy(Path.Combine(site.Data, "releases/r1"), Path.Combine(site.Data, "releases", name));
            File.AppendAllText(Path.Combine(site.Data, "releases", name, "assets/app.js"), "// " + name + "\n");
        }

        /// <summary>
        /// Waits until the launcher has recorded the minimized state in lastState, not just until
        /// the form changes.
        /// </summary>
        private static void Minimize(Launcher launcher)
        {
            launcher.On(() => launcher.Form.WindowState = FormWindowState.Minimized);
            Launcher.Wait(() => launcher.Field<FormWindowState>("lastState") == FormWindowState.Minimized, "the minimized window");
        }

        /// <summary>
        /// Clearing lastListAttempt lets the next check run at once, and minimizing and then
        /// restoring gives the launcher a restore to react to.
        /// </summary>
        private static void Restore(Launcher launcher)
        {
            launcher.SetField("lastListAttempt", DateTime.MinValue);
            Minimize(launcher);
            launcher.On(() => launcher.Form.WindowState = FormWindowState.Normal);
        }

        [Fact]
        public void ANewReleaseIsLeftToAwarePagesBarredInTheWorldDeferredWhileMinimizedAndReloadedInTheLobby()
        {
            using (var launcher = new Launcher("--site", site.Url))
            {
                launcher.WaitForGame();
                var web = launcher.Web;
                string scripts = "";
                string aware = "true";
                // The answer to the awareness probe follows the aware variable; all other scripts
                // get null.
                web.ScriptAnswer = s => { scripts += s + "\n"; return s == "!!window.__ygShellAware" ? aware : null; };
                NewRelease("r2");
                Restore(launcher);
                Launcher.Wait(() => Site.LogText().Contains("update r1 -> r2: left to the page"), "the page's own update");

                // With a page that isn't aware and a player in the world, a bar is shown instead.
                aware = "false";
                launcher.SetField("lastListAttempt", DateTime.MinValue);
                launcher.On(() => web.PostMessageFromPage(Game, "world:1"));
                Launcher.Wait(() => Site.LogText().Contains("update r1 -> r2: bar"), "the update bar");
                var bar = launcher.Field<Label>("updateBar");
                Assert.True(launcher.On(() => bar.Visible));
                // A left mouse-down, raised through the protected OnMouseDown, hides the bar and
                // asks the page to refresh with the reason shell.
                launcher.On(() => typeof(Control).GetMethod("OnMouseDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(bar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) }));
                Assert.False(launcher.On(() => bar.Visible));
                Assert.Contains("__ygRestart311.refresh('shell')", scripts);

                // Minimized, the check waits for the window to come back; back in the lobby it reloads.
                launcher.On(() => web.PostMessageFromPage("https://evil.example/", "world:0"));
                Assert.True(launcher.Field<bool>("inWorld"));
                Minimize(launcher);
                launcher.SetField("lastListAttempt", DateTime.MinValue);
                launcher.On(() => web.PostMessageFromPage(Game, "world:1"));
                // While minimized the check is only flagged, and going back to the lobby alone
                // does not reload.
                Launcher.Wait(() => launcher.Field<bool>("checkWhenRestored"), "the deferred check");
                launcher.On(() => web.PostMessageFromPage(Game, "world:0"));
                Assert.DoesNotContain("update r1 -> r2: reload", Site.LogText());
                // Restoring runs the held-back check; with the player in the lobby it reloads into
                // r2, and the query names both releases and the reason.
                launcher.On(() => launcher.Form.WindowState = FormWindowState.Normal);
                Launcher.Wait(() => Site.LogText().Contains("update r1 -> r2: reload"), "the reload");
                Launcher.Wait(() => Site.LogText().Contains(" page r2 "), "the new release's page");
                Assert.Contains("client-update=r2&cu-from=r1&cu-why=shell", launcher.On(() => web.Source));
            }
        }
    }
}
