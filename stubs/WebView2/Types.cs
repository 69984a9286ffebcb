// Stand-in for the Microsoft.Web.WebView2 package (the Edge WebView2 runtime is not on these
// machines): the enums, event arguments, requests, responses and cookies that the launcher uses,
// with the real package's names and signatures.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited }
    public enum CoreWebView2KeyEventKind { KeyDown, KeyUp, SystemKeyDown, SystemKeyUp }
    public enum CoreWebView2MoveFocusReason { Programmatic, Next, Previous }
    /// <summary>
    /// Only some WebView2 contexts are declared here: Other keeps its WebView2 value of 16, but the
    /// WebView2 values 9 to 15 have no names in this stub.
    /// </summary>
    public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, Other = 16 }

    [Flags]
    public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1, SharedWorker = 2, ServiceWorker = 4, All = -1 }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds { CacheStorage = 16, DiskCache = 256, ServiceWorkers = 32768 }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException() { }
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
            Language = language;
            TargetCompatibleBrowserVersion = targetCompatibleBrowserVersion;
        }
        public string AdditionalBrowserArguments { get; set; }
        public string Language { get; set; }
        public string TargetCompatibleBrowserVersion { get; set; }
    }

    public class CoreWebView2ProcessInfo
    {
        internal CoreWebView2ProcessInfo(int id) { ProcessId = id; }
        public int ProcessId { get; private set; }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// This stub uses a fixed made-up string, while the WebView2 setting defaults to the user
        /// agent of the installed Edge browser.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux) WebView2-stand-in";
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    /// <summary>Headers as "Name: value" lines, looked up by name without regard to case.</summary>
    public abstract class CoreWebView2HttpHeaders
    {
        private readonly List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();

        internal CoreWebView2HttpHeaders(string lines)
        {
            foreach (string line in (lines ?? "").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) SetHeader(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
            }
        }

        public bool Contains(string name) { return list.Any(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)); }

        public string GetHeader(string name)
        {
            if (!Contains(name)) throw new ArgumentException("no header " + name);
            return list.First(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        /// <summary>
        /// This stub appends a second entry when the name already exists, so GetHeader still
        /// returns the first value; the WebView2 SetHeader replaces the value of a header with that
        /// name instead.
        /// </summary>
        public void SetHeader(string name, string value) { list.Add(new KeyValuePair<string, string>(name, value)); }
    }

    public sealed class CoreWebView2HttpRequestHeaders : CoreWebView2HttpHeaders { internal CoreWebView2HttpRequestHeaders(string lines) : base(lines) { } }
    public sealed class CoreWebView2HttpResponseHeaders : CoreWebView2HttpHeaders { internal CoreWebView2HttpResponseHeaders(string lines) : base(lines) { } }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method, string headers)
        {
            Uri = uri;
            Method = method;
            Headers = new CoreWebView2HttpRequestHeaders(headers);
        }
        public string Uri { get; set; }
        public string Method { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; private set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            Headers = new CoreWebView2HttpResponseHeaders(headers);
        }
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public CoreWebView2HttpResponseHeaders Headers { get; private set; }
    }

    public class CoreWebView2Deferral : IDisposable
    {
        private readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        internal Task Done { get { return done.Task; } }
        public void Complete() { done.TrySetResult(true); }
        public void Dispose() { Complete(); }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context)
        {
            Request = request;
            ResourceContext = context;
        }
        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceContext ResourceContext { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
        public string Source { get; private set; }
        public string TryGetWebMessageAsString()
        {
            if (message == null) throw new ArgumentException("the message is not a string");
            return message;
        }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
    }

    public class CoreWebView2AcceleratorKeyPressedEventArgs : EventArgs
    {
        internal CoreWebView2AcceleratorKeyPressedEventArgs(CoreWebView2KeyEventKind kind, uint virtualKey) { KeyEventKind = kind; VirtualKey = virtualKey; }
        public CoreWebView2KeyEventKind KeyEventKind { get; private set; }
        public uint VirtualKey { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2Cookie
    {
        internal readonly Cookie Cookie;
        internal CoreWebView2Cookie(Cookie cookie) { Cookie = cookie; }
        public string Name { get { return Cookie.Name; } }
        public string Value { get { return Cookie.Value; } }
    }

    /// <summary>Keeps the profile's cookies in memory.</summary>
    public class CoreWebView2CookieManager
    {
        private readonly CookieContainer jar = new CookieContainer();
        public CoreWebView2Cookie CreateCookieWithSystemNetCookie(Cookie systemNetCookie) { return new CoreWebView2Cookie(systemNetCookie); }
        public void AddOrUpdateCookie(CoreWebView2Cookie cookie) { lock (jar) jar.Add(cookie.Cookie); }
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            // A null or empty uri makes new Uri throw in this stub, whereas the WebView2 cookie
            // manager returns every cookie of the profile for it.
            lock (jar) return Task.FromResult(jar.GetCookies(new Uri(uri)).Cast<Cookie>().Select(c => new CoreWebView2Cookie(c)).ToList());
        }
    }

    public class CoreWebView2Profile
    {
        internal CoreWebView2Profile(CoreWebView2CookieManager cookies) { CookieManager = cookies; }
        public CoreWebView2CookieManager CookieManager { get; private set; }
        // Nothing is cached by the stand-in, so there is nothing to clear.
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds) { return Task.FromResult(true); }
    }
}
