namespace MelriRix
{
    /// <summary>The WebView's cookie jar, shared with Vault's own requests to the game site.</summary>
    internal interface ICookieHost
    {
        /// <summary>The Cookie header for the game site; null or empty when there is none.</summary>
        string CookieHeader();

        /// <summary>Takes a response's Set-Cookie header.</summary>
        void StoreCookies(string setCookie);
    }
}
