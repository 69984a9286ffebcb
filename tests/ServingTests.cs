/*
 * Tests how the launcher answers the WebView's requests: the page, code from the release, assets
 * from the pack, byte ranges, and refusals. It also covers navigating away, new windows, keyboard
 * shortcuts with fullscreen, and recovery after a renderer or browser process fails. Each test
 * starts a Launcher against the reset site and waits for the game. It then sends requests or
 * simulated events on the launcher's UI thread and checks the responses, private fields or
 * page-load lines in the site log.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace Tests
{
    [Collection("launcher")]
    public sealed class ServingTests
    {
        private const string Game = "https://play.melririx.com";
        private readonly Site site;
        public ServingTests(Site site) { this.site = site; site.Reset(); }

        private static string Text(CoreWebView2WebResourceResponse r) { return Encoding.UTF8.GetString(CoreWebView2.Read(r)); }

        [Fact]
        public void ServesThePageTheCodeAndThePackToTheGameOriginOnly()
        {
            using (var launcher = new Launcher("--site", site.Url))
            {
                launcher.WaitForGame();
                // The code print is the last word of the most recent page-load line for r1 in the
                // log.
                string print = Site.LogText().Split('\n').Last(l => l.Contains(" page r1 ")).Split(' ').Last().Trim();
                // The page carries the release and the same print in its markup.
                Assert.Contains("content=\"r1\" data-code=\"" + print + "\"", Text(launcher.Request(Game + "/", context: CoreWebView2WebResourceContext.Document)));
                // Code files come from the release folder and other assets from the pack; the CSS
                // has a text/css type with a UTF-8 charset.
                Assert.Equal(File.ReadAllText(Path.Combine(site.Data, "releases/r1/assets/app.js")), Text(launcher.Request(Game + "/assets/app.js")));
                var css = launcher.Request(Game + "/assets/style.css");
                Assert.Equal("text/css; charset=utf-8", css.Headers.GetHeader("Content-Type"));
                Assert.Equal(File.ReadAllText(Path.Combine(site.Data, "pack/assets/style.css")), Text(css));
                Assert.Equal(404, launcher.Request(Game + "/assets/missing.js").StatusCode);
                // The refresh JSON is built from the same release and print as the page.
                Assert.Equal("{\"release\":\"r1\",\"code\":\"" + print + "\"}", Text(launcher.Request(Game + "/assets/client-refresh.json")));
                // Other hosts, and the game host over plain http, get 403.
                Assert.Equal(403, launcher.Request("https://cdn.example/x.js").StatusCode);
                Assert.Equal(403, launcher.Request("http://play.melririx.com/").StatusCode);
                // A null response means the launcher gives no answer of its own: API calls, the
                // socket path and a POST all go past it.
                Assert.Null(launcher.Request(Game + "/api/login"));
                Assert.Null(launcher.Request(Game + "/game/socket"));
                Assert.Null(launcher.Request(Game + "/assets/app.js", "POST"));
            }
        }

        [Fact]
        public void RangesServeTheFirstRangeTrimmedOrRefuseIt()
        {
            using (var launcher = new Launcher("--site", site.Url))
            {
                launcher.WaitForGame();
                string css = File.ReadAllText(Path.Combine(site.Data, "pack/assets/style.css"));
                int n = css.Length;
                // Only the first of several ranges is used, so 0-3 returns four bytes with a
                // matching Content-Range.
                var first = launcher.Request(Game + "/assets/style.css", headers: "Range: bytes=0-3,10-20");
                Assert.Equal(206, first.StatusCode);
                Assert.Equal("bytes 0-3/" + n, first.Headers.GetHeader("Content-Range"));
                Assert.Equal(css.Substring(0, 4), Text(first));
                // A suffix range of -5 returns the last five bytes.
                Assert.Equal(css.Substring(n - 5), Text(launcher.Request(Game + "/assets/style.css", headers: "Range: bytes=-5")));
                // An end beyond the file is trimmed to n-1.
                Assert.Equal("bytes 10-" + (n - 1) + "/" + n, launcher.Request(Game + "/assets/style.css", headers: "Range: bytes=10-99999").Headers.GetHeader("Content-Range"));
                // A start at the length, or a zero-byte suffix, can't be satisfied and gives 416.
                Assert.Equal(416, launcher.Request(Game + "/assets/style.css", headers: "Range: bytes=" + n + "-").StatusCode);
                Assert.Equal(416, launcher.Request(Game + "/assets/style.css", headers: "Range: bytes=-0").StatusCode);
                // A range with neither bound is ignored and the whole file is served with 200.
                Assert.Equal(200, launcher.Request(Game + "/assets/style.css", headers: "Range: bytes=-").StatusCode);
            }
        }

        [Fact]
        public void OtherPagesAndNewWindowsLeaveTheGameInPlace()
        {
            using (var launcher = new Launcher("--site", site.Url))
            {
                launcher.WaitForGame();
                var web = launcher.Web;
                launcher.On(() => web.Navigate("https://example.org/forum"));
                // Navigating to another site leaves the source on the game page with a gateway
                // query.
                Assert.StartsWith(Game + "/?gateway=", launcher.On(() => web.Source));
                Assert.True(launcher.On(() => web.OpenWindowFromPage("https://example.org/topup")));
            }
        }

        [Fact]
        public void KeysToggleFullscreenFollowThePageReloadAndSwallowDeveloperTools()
        {
            using (var launcher = new Launcher("--site", site.Url))
            {
                launcher.WaitForGame();
                var controller = launcher.Controller;
                var web = controller.CoreWebView2;
                string scripts = "";
                // Every script the launcher runs is recorded, and each one gets null as its
                // result.
                web.ScriptAnswer = s => { scripts += s + "\n"; return null; };
                // The launcher starts fullscreen; F11 leaves it with a sizable border, and
                // Alt+Enter goes back.
                Assert.True(launcher.Field<bool>("fullscreen"));
                launcher.On(() => controller.Press(Keys.F11));
                Assert.False(launcher.Field<bool>("fullscreen"));
                Assert.Equal(FormBorderStyle.Sizable, launcher.On(() => launcher.Form.FormBorderStyle));
                launcher.On(() => controller.Press(Keys.Alt | Keys.Enter));
                Assert.True(launcher.Field<bool>("fullscreen"));
                // F11 leaves fullscreen again so the page-driven case starts windowed.
                launcher.On(() => controller.Press(Keys.F11));

                // A page fullscreen takes the window along, F11 asks the page to leave, and the window follows it out.
                launcher.On(() => web.SetFullScreenElement(true));
                Assert.True(launcher.Field<bool>("fullscreen"));
                launcher.On(() => controller.Press(Keys.F11));
                Assert.Contains("document.exitFullscreen()", scripts);
                // F11 only asks the page to exit, so the window stays fullscreen until the page
                // reports leaving.
                Assert.True(launcher.Field<bool>("fullscreen"));
                launcher.On(() => web.SetFullScreenElement(false));
                Assert.False(launcher.Field<bool>("fullscreen"));

                // Press returns whether the key was swallowed: F12 is, an ordinary letter is not.
                Assert.True(launcher.On(() => controller.Press(Keys.F12)));
                Assert.False(launcher.On(() => controller.Press(Keys.A)));
                int pages = Site.Count(Site.LogText(), " page r1 ");
                // F5 is swallowed too and reloads, which shows up as one more page line in the
                // log.
                Assert.True(launcher.On(() => controller.Press(Keys.F5)));
                Launcher.Wait(() => Site.Count(Site.LogText(), " page r1 ") == pages + 1, "the page loaded again");
            }
        }

        [Fact]
        public void ABrowserExitRebuildsTheWebViewAndARendererCrashReloads()
        {
            using (var launcher = new Launcher("--site", site.Url))
            {
                launcher.WaitForGame();
                var first = launcher.Controller;
                // A renderer exit reloads in the same WebView, giving the second page line.
                launcher.On(() => first.CoreWebView2.FailProcess(CoreWebView2ProcessFailedKind.RenderProcessExited));
                Launcher.Wait(() => Site.Count(Site.LogText(), " page r1 ") == 2, "the reload");
                // A browser exit builds a new controller, which loads the page a third time.
                launcher.On(() => first.CoreWebView2.FailProcess(CoreWebView2ProcessFailedKind.BrowserProcessExited));
                launcher.WaitForGame();
                Assert.NotSame(first, launcher.Controller);
                Launcher.Wait(() => Site.Count(Site.LogText(), " page r1 ") == 3, "the page in the new WebView");
            }
        }
    }
}
