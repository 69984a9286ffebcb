// Stand-in for the Microsoft.Web.WebView2 package (the Edge WebView2 runtime is not on these
// machines): the environment, the controller and the browser that the launcher drives. There is
// no script engine and no network: a navigation sends the document and the files that its src and
// href attributes name through the launcher's WebResourceRequested handler, prints each request
// with what came back, and shows the document's text in a read-only text area of the window.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>The installed runtime's version; null when none is installed. Tests may change it.</summary>
        public static string BrowserVersion = "stand-in 1.0";
        // The options each profile's running browser was started with, and how many controllers use it.
        private static readonly Dictionary<string, KeyValuePair<string, int>> Running = new Dictionary<string, KeyValuePair<string, int>>();
        private static readonly Dictionary<string, CoreWebView2CookieManager> Cookies = new Dictionary<string, CoreWebView2CookieManager>();

        private readonly string profile;

        private CoreWebView2Environment(string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // A null folder becomes one shared "" profile in this stub, while the SDK uses a
            // default folder beside the exe.
            profile = userDataFolder ?? "";
            Options = options ?? new CoreWebView2EnvironmentOptions();
            lock (Cookies)
                if (!Cookies.ContainsKey(profile)) Cookies[profile] = new CoreWebView2CookieManager();
        }

        public CoreWebView2EnvironmentOptions Options { get; private set; }

        /// <summary>
        /// An empty body: the path is ignored here, while the SDK loads WebView2Loader.dll from
        /// that folder.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            if (BrowserVersion == null) throw new WebView2RuntimeNotFoundException("no WebView2 runtime");
            return BrowserVersion;
        }

        /// <summary>
        /// browserExecutableFolder is ignored in this stub; the SDK starts the runtime found in
        /// that folder when one is given.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            GetAvailableBrowserVersionString();
            var environment = new CoreWebView2Environment(userDataFolder, options);
            Console.WriteLine("webview: browser options: " + environment.Options.AdditionalBrowserArguments);
            return Task.FromResult(environment);
        }

        public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr ParentWindow)
        {
            string args = Options.AdditionalBrowserArguments ?? "";
            lock (Running)
            {
                KeyValuePair<string, int> browser;
                // A browser running on this profile only takes windows with its own options.
                if (Running.TryGetValue(profile, out browser) && browser.Key != args)
                    throw new COMException("the profile's browser runs other options", unchecked((int)0x8007139F));
                Running[profile] = new KeyValuePair<string, int>(args, browser.Value + 1);
            }
            CoreWebView2CookieManager cookies;
            lock (Cookies) cookies = Cookies[profile];
            // ParentWindow must be the handle of a WinForms control in this process, as
            // Control.FromHandle gives null for any other window; the SDK takes any window handle.
            return Task.FromResult(new CoreWebView2Controller(this, Control.FromHandle(ParentWindow), cookies));
        }

        internal void Release()
        {
            lock (Running)
            {
                KeyValuePair<string, int> browser;
                if (!Running.TryGetValue(profile, out browser)) return;
                if (browser.Value <= 1) Running.Remove(profile);
                else Running[profile] = new KeyValuePair<string, int>(browser.Key, browser.Value - 1);
            }
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse(Content, StatusCode, ReasonPhrase, Headers);
        }

        // The stand-in's browser lives in this process.
        public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos()
        {
            return new[] { new CoreWebView2ProcessInfo(Process.GetCurrentProcess().Id) };
        }

        /// <summary>
        /// Never raised in this stub; the SDK raises it when the set of browser processes changes.
        /// </summary>
        public event EventHandler<object> ProcessInfosChanged;
    }

    /// <summary>The browser's area: a read-only text view inside the parent window.</summary>
    public class CoreWebView2Controller
    {
        private readonly CoreWebView2Environment environment;
        private readonly TextBox view = new TextBox
        {
            Multiline = true, ReadOnly = true, Visible = false, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None, ForeColor = Color.Gainsboro,
        };
        private bool closed;

        internal CoreWebView2Controller(CoreWebView2Environment environment, Control parent, CoreWebView2CookieManager cookies)
        {
            this.environment = environment;
            parent.Controls.Add(view);
            view.KeyDown += (_, e) => { if (Press(e.KeyData)) e.Handled = e.SuppressKeyPress = true; };
            CoreWebView2 = new CoreWebView2(environment, view, cookies);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Rectangle Bounds { get { return view.Bounds; } set { view.Bounds = value; } }
        public Color DefaultBackgroundColor { get { return view.BackColor; } set { view.BackColor = value; } }

        public bool IsVisible
        {
            get { return view.Visible; }
            set { view.Visible = value; if (value) view.BringToFront(); }
        }

        /// <summary>
        /// The reason is ignored here; the SDK uses Next and Previous to focus the page's first or
        /// last focusable element.
        /// </summary>
        public void MoveFocus(CoreWebView2MoveFocusReason reason) { view.Focus(); }

        public void Close()
        {
            if (closed) return;
            closed = true;
            environment.Release();
            view.Dispose();
        }

        public event EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs> AcceleratorKeyPressed;

        /// <summary>A key pressed in the focused area (SystemKeyDown while Alt is held); true when a handler took it.</summary>
        public bool Press(Keys keyData)
        {
            // This stub raises only KeyDown and SystemKeyDown, for each key the text box gets; the
            // SDK also raises KeyUp and SystemKeyUp.
            bool alt = (keyData & Keys.Alt) != 0;
            var args = new CoreWebView2AcceleratorKeyPressedEventArgs(alt ? CoreWebView2KeyEventKind.SystemKeyDown : CoreWebView2KeyEventKind.KeyDown,
                (uint)(keyData & Keys.KeyCode));
            AcceleratorKeyPressed?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class CoreWebView2
    {
        private readonly CoreWebView2Environment environment;
        private readonly TextBox view;
        private readonly List<KeyValuePair<Regex, CoreWebView2WebResourceContext>> filters = new List<KeyValuePair<Regex, CoreWebView2WebResourceContext>>();
        private readonly List<string> scripts = new List<string>();
        private int navigation;

        internal CoreWebView2(CoreWebView2Environment environment, TextBox view, CoreWebView2CookieManager cookies)
        {
            this.environment = environment;
            this.view = view;
            Profile = new CoreWebView2Profile(cookies);
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; private set; }
        public CoreWebView2CookieManager CookieManager { get { return Profile.CookieManager; } }
        public string Source { get; private set; } = "about:blank";
        public bool ContainsFullScreenElement { get; private set; }
        /// <summary>The text the last document showed.</summary>
        public string DocumentText { get { return view.Text; } }
        /// <summary>What the page would answer to a script; null answers "null", as there is no script engine.</summary>
        public Func<string, string> ScriptAnswer { get; set; }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            var pattern = new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
            filters.Add(new KeyValuePair<Regex, CoreWebView2WebResourceContext>(pattern, ResourceContext));
        }

        /// <summary>
        /// RequestSourceKinds is ignored in this stub; the SDK passes the handler only requests
        /// from the source kinds named.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext, CoreWebView2WebResourceRequestSourceKinds RequestSourceKinds)
        {
            AddWebResourceRequestedFilter(uri, ResourceContext);
        }

        /// <summary>
        /// The script is stored but never run, as there is no script engine; the SDK runs it in
        /// each new document before the page's own scripts.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine("webview: script " + javaScript);
            return Task.FromResult(ScriptAnswer?.Invoke(javaScript) ?? "null");
        }

        public void Navigate(string uri)
        {
            int current = ++navigation;
            view.BeginInvoke(new Action(async () => await Load(uri, current)));
        }

        public void Reload() { Navigate(Source); }

        private async Task Load(string uri, int current)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Console.WriteLine("webview: navigation to " + uri + " cancelled"); return; }
            Source = uri;
            var response = await Request(uri, "GET", null, CoreWebView2WebResourceContext.Document);
            string html = response == null ? "" : Encoding.UTF8.GetString(Read(response));
            foreach (Match m in Regex.Matches(html, "\\b(?:src|href)\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase))
            {
                Uri file;
                if (current != navigation) return;
                if (!Uri.TryCreate(new Uri(uri), m.Groups[1].Value, out file)) continue;
                string ext = Path.GetExtension(file.AbsolutePath).ToLowerInvariant();
                await Request(file.AbsoluteUri, "GET", null, ext == ".js" ? CoreWebView2WebResourceContext.Script :
                    ext == ".css" ? CoreWebView2WebResourceContext.Stylesheet : CoreWebView2WebResourceContext.Image);
            }
            if (current != navigation || view.IsDisposed) return;
            string text = Regex.Replace(html, "<(script|style)\\b.*?</\\1>|<!--.*?-->", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(Regex.Replace(text, "<[^>]*>", "\n"), "\\s*\n\\s*", "\r\n").Trim();
            view.Text = System.Net.WebUtility.HtmlDecode(text);
            view.Select(0, 0);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(response != null && response.StatusCode < 400));
        }

        /// <summary>
        /// A request as the page would make it, through the WebResourceRequested handler when a
        /// filter matches; the response it set, or null when it left the request to the network,
        /// which the stand-in does not reach.
        /// </summary>
        public async Task<CoreWebView2WebResourceResponse> Request(string uri, string method, string headers, CoreWebView2WebResourceContext context)
        {
            var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, method, headers), context);
            if (filters.Any(f => (f.Value == CoreWebView2WebResourceContext.All || f.Value == context) && f.Key.IsMatch(uri)))
                WebResourceRequested?.Invoke(this, args);
            if (args.Deferral != null) await args.Deferral.Done;
            var r = args.Response;
            if (r == null) Console.WriteLine("webview: " + method + " " + uri + " -> no response (left to the network)");
            else Console.WriteLine("webview: " + method + " " + uri + " -> " + r.StatusCode + " " +
                (r.Headers.Contains("Content-Type") ? r.Headers.GetHeader("Content-Type") : "") + " " + (r.Content?.Length ?? 0) + " B");
            return r;
        }

        /// <summary>The body of a response, read once from its start.</summary>
        public static byte[] Read(CoreWebView2WebResourceResponse response)
        {
            using (var ms = new MemoryStream())
            {
                response.Content?.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>The page posts a message, as chrome.webview.postMessage would.</summary>
        public void PostMessageFromPage(string source, string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, message));
        }

        /// <summary>The page opens a window; true when a handler took it.</summary>
        public bool OpenWindowFromPage(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, args);
            return args.Handled;
        }

        /// <summary>An element of the page enters or leaves fullscreen.</summary>
        public void SetFullScreenElement(bool on)
        {
            ContainsFullScreenElement = on;
            ContainsFullScreenElementChanged?.Invoke(this, null);
        }

        /// <summary>One of the browser's processes fails.</summary>
        public void FailProcess(CoreWebView2ProcessFailedKind kind)
        {
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(kind));
        }
    }
}
