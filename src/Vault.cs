/*
 * Serves the game's files to the browser from two places: the current release's code files and the
 * entries of the opened zip pack. The code files are fetched from the game site and kept on disk
 * named by their sha256. RefreshManifest must succeed, or load the saved list, before SyncCode,
 * Page, Resolve and CollectGarbage find a list; until then these return early or fall back to the
 * pack. Each site request goes through Get, which sends and stores cookies through the
 * ICookieHost. Page also stamps index.html with the release name and a short print of the code
 * files held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace MelriRix
{
    /// <summary>
    /// The opened game pack plus the current release's code from the game site. The release list
    /// (api/releases) names the release and its code files with their sha256; each file comes from
    /// code/{release}{path} and is kept under its hash. Safe for concurrent callers: the list is
    /// swapped whole, pack reads are serialized and code files are only ever renamed into place.
    /// </summary>
    internal sealed class Vault : IDisposable
    {
        /// <summary>
        /// Static and writable so Program can replace it from --site before a Vault opens; Get
        /// resolves each relative path against it.
        /// </summary>
        public static Uri Site = new Uri("https://play.melririx.com/");

        /// <summary>
        /// Code files lie here flat, each named by its lowercase sha256, so two paths with the same
        /// content share one file.
        /// </summary>
        private static readonly string CodeDir = Path.Combine(Installer.DataDir, "code");
        /// <summary>
        /// The raw bytes of the last release list that parsed, read back only when a required
        /// refresh fails with no list held.
        /// </summary>
        private static readonly string ListFile = Path.Combine(Installer.DataDir, "releases.json");

        [DataContract]
        private sealed class Manifest
        {
            [DataMember(Name = "release")]
            public string Release { get; set; }
            [DataMember(Name = "files")]
            public CodeFile[] Files { get; set; }
        }

        [DataContract]
        private sealed class CodeFile
        {
            [DataMember(Name = "path")]
            public string Path { get; set; }
            [DataMember(Name = "sha256")]
            public string Sha256 { get; set; }
        }

        /// <summary>
        /// One answer for the browser; a 404 from Find comes with a null Body.
        /// </summary>
        public sealed class Hit
        {
            public Hit(int status, byte[] body, string mime) { Status = status; Body = body; Mime = mime; }
            public int Status { get; private set; }
            public byte[] Body { get; private set; }
            public string Mime { get; private set; }
        }

        private readonly ZipArchive pack;
        /// <summary>
        /// Keyed by "/" plus the entry's full name with forward slashes, so "assets\a.png" becomes
        /// "/assets/a.png", the form of the paths Find gets.
        /// </summary>
        private readonly Dictionary<string, ZipArchiveEntry> entries;
        private readonly ICookieHost host;
        private readonly string userAgent;
        private readonly object sync = new object();   // one SyncCode or CollectGarbage at a time
        /// <summary>
        /// Replaced whole and never changed in place; each method copies it into a local once, so
        /// one call sees one list even while a refresh swaps it.
        /// </summary>
        private volatile Manifest list;
        /// <summary>
        /// UTC ticks of the last successful list read, 0 for none; Interlocked keeps the 64-bit
        /// value whole in a 32-bit process.
        /// </summary>
        private long lastRead;

        private Vault(ZipArchive pack, ICookieHost host, string userAgent)
        {
            this.pack = pack;
            this.host = host;
            this.userAgent = userAgent;
            // Entries with an empty Name are directories and are left out; two entries mapping to
            // the same key make ToDictionary throw, which Open passes on.
            entries = pack.Entries.Where(e => e.Name.Length > 0).ToDictionary(e => "/" + e.FullName.Replace('\\', '/'));
        }

        public static Vault Open(string packPath, ICookieHost host, string userAgent)
        {
            ZipArchive zip = ZipFile.OpenRead(packPath);
            // If building the entry map throws, the zip is closed here, since no Vault will own
            // it.
            try { return new Vault(zip, host, userAgent); }
            catch { zip.Dispose(); throw; }
        }

        public string Release { get { return list?.Release; } }

        public DateTime LastRead
        {
            get { long t = Interlocked.Read(ref lastRead); return t == 0 ? DateTime.MinValue : new DateTime(t, DateTimeKind.Utc); }
        }

        public void EnsureCookie()
        {
            // A session is requested only while the host holds no cookie; Get stores the
            // Set-Cookie it answers with, and any error is only logged.
            try { if (string.IsNullOrEmpty(host.CookieHeader())) Get("api/session"); }
            catch (Exception e) { Log.Write("session: " + e.Message); }
        }

        public bool RefreshManifest(bool required)
        {
            try
            {
                // Parse runs before anything is kept, so a list that fails its checks replaces
                // neither the list in memory nor the saved file.
                byte[] bytes = Get("api/releases");
                list = Parse(bytes);
                Interlocked.Exchange(ref lastRead, DateTime.UtcNow.Ticks);
                Directory.CreateDirectory(Installer.DataDir);
                File.WriteAllBytes(ListFile, bytes);
                return true;
            }
            catch (Exception e)
            {
                Log.Write("release list: " + e.Message);
                // At boot the page must come from some list: the one the last good read saved.
                if (required && list == null)
                {
                    // Only when no list is held yet; an older held list is kept as it is. LastRead
                    // stays unchanged, so a saved list never counts as a fresh read.
                    try { list = Parse(File.ReadAllBytes(ListFile)); Log.Write("release list: saved " + list.Release); }
                    catch (Exception saved) { Log.Write("saved release list: " + saved.Message); }
                }
                // False whether or not the saved list loaded; Release being null tells the two
                // cases apart.
                return false;
            }
        }

        public void SyncCode(Action<long, long> progress)
        {
            lock (sync)
            {
                // One snapshot for the whole sync, so a refresh midway cannot mix files of two
                // releases.
                Manifest m = list;
                if (m == null) return;
                // Only hashes not yet on disk; with 10 listed and 7 held, progress goes 1/3, 2/3,
                // 3/3.
                CodeFile[] missing = m.Files.Where(f => !File.Exists(CodePath(f))).ToArray();
                Directory.CreateDirectory(CodeDir);
                for (int i = 0; i < missing.Length; i++)
                {
                    CodeFile f = missing[i];
                    try
                    {
                        // The release is escaped as one segment; f.Path is appended raw and joins
                        // correctly only when it starts with "/".
                        byte[] bytes = Get("code/" + Uri.EscapeDataString(m.Release) + f.Path);
                        // Sha gives lowercase hex and Parse lowered the listed hash, so plain
                        // equality compares them.
                        if (Sha(bytes) != f.Sha256) throw new InvalidDataException("sha256 mismatch");
                        // The file is written beside its final name and moved into place, so Find
                        // and Print never see a half-written hash file.
                        string temp = CodePath(f) + ".tmp";
                        File.WriteAllBytes(temp, bytes);
                        // If the hash file appeared meanwhile, the temp copy is dropped rather
                        // than moved over it.
                        if (File.Exists(CodePath(f))) File.Delete(temp);
                        else File.Move(temp, CodePath(f));
                    }
                    catch (Exception e) { Log.Write("code " + f.Path + ": " + e.Message); }
                    // A failed file is only logged and stays missing for the next sync; progress
                    // is still reported for it, so the count reaches missing.Length.
                    progress?.Invoke(i + 1, missing.Length);
                }
            }
        }

        /// <summary>A print of the release's code files that are held here, by path and hash.</summary>
        public string CodePrint()
        {
            return Print(list);
        }

        public Hit Page(out string release, out string code)
        {
            Manifest m = list;
            release = m?.Release;
            code = Print(m);
            Hit doc = Find(m, "/index.html");
            // A 404 from Find has a null Body and is returned unchanged.
            if (doc.Body == null) return doc;
            string html = Encoding.UTF8.GetString(doc.Body);
            // code is 12 hex digits or empty, so only the release needs attribute encoding.
            string meta = "<meta name=\"client-release\" content=\"" + HttpUtility.HtmlAttributeEncode(release ?? "") +
                "\" data-code=\"" + code + "\">";
            int head = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            // Inserted before the first </head> in any case; a document without one gets the tag
            // at its very start.
            html = head >= 0 ? html.Insert(head, meta) : meta + html;
            return new Hit(200, Encoding.UTF8.GetBytes(html), "text/html");
        }

        public Hit Resolve(string path)
        {
            return Find(list, path);
        }

        public Hit RefreshStub()
        {
            Manifest m = list;
            // The true argument adds the quotes; with no list this gives {"release":"","code":""}.
            string json = "{\"release\":" + HttpUtility.JavaScriptStringEncode(m?.Release ?? "", true) +
                ",\"code\":\"" + Print(m) + "\"}";
            return new Hit(200, Encoding.UTF8.GetBytes(json), "application/json");
        }

        public void CollectGarbage()
        {
            lock (sync)
            {
                Manifest m = list;
                if (m == null || !Directory.Exists(CodeDir)) return;
                // Any file not named by a hash in the current list is deleted, leftover .tmp files
                // included; with no list, nothing is removed.
                var keep = new HashSet<string>(m.Files.Select(f => f.Sha256));
                foreach (string file in Directory.GetFiles(CodeDir).Where(f => !keep.Contains(Path.GetFileName(f))))
                {
                    try { File.Delete(file); Log.Write("code reclaimed: " + Path.GetFileName(file)); }
                    catch (Exception e) { Log.Write("code reclaim: " + e.Message); }
                }
            }
        }

        public void Dispose()
        {
            // Taken under the lock Find reads with, so the zip cannot close in the middle of a
            // read.
            lock (pack) pack.Dispose();
        }

        // The release's code where the list names a held file, else the pack.
        private Hit Find(Manifest m, string path)
        {
            // An exact, case-sensitive match on the listed path, as in the pack's dictionary.
            CodeFile code = m?.Files.FirstOrDefault(f => f.Path == path);
            if (code != null && File.Exists(CodePath(code)))
            {
                // An IOException, such as the file being reclaimed between the check and the read,
                // falls through to the pack's copy.
                try { return new Hit(200, File.ReadAllBytes(CodePath(code)), Mime.For(path)); }
                catch (IOException) { }
            }
            ZipArchiveEntry entry;
            if (!entries.TryGetValue(path, out entry)) return new Hit(404, null, "text/plain");
            // ZipArchive is not thread-safe, so entries are opened and copied under the pack lock
            // one read at a time.
            lock (pack)
            using (Stream stream = entry.Open())
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return new Hit(200, ms.ToArray(), Mime.For(path));
            }
        }

        /// <summary>
        /// Hashes the "path hash" lines of the files held on disk, sorted ordinally and joined by
        /// \n, and keeps 12 hex digits. It changes as files arrive or go, and is "" only with no
        /// list.
        /// </summary>
        private static string Print(Manifest m)
        {
            if (m == null) return "";
            var held = m.Files.Where(f => File.Exists(CodePath(f))).OrderBy(f => f.Path, StringComparer.Ordinal)
                .Select(f => f.Path + " " + f.Sha256);
            return Sha(Encoding.UTF8.GetBytes(string.Join("\n", held))).Substring(0, 12);
        }

        private static string CodePath(CodeFile f)
        {
            return Path.Combine(CodeDir, f.Sha256);
        }

        private static Manifest Parse(byte[] bytes)
        {
            Manifest m;
            using (MemoryStream ms = new MemoryStream(bytes))
                m = (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(ms);
            // The hash names the file on disk, so only 64 hex digits are taken.
            if (m.Release == null || m.Files == null || m.Files.Any(f => f.Path == null || f.Sha256 == null ||
                f.Sha256.Length != 64 || !f.Sha256.All(Uri.IsHexDigit)))
                throw new InvalidDataException("bad release list");
            // Lowered after the check, so CodePath, the keep set and hash comparisons all use one
            // spelling of each hash.
            foreach (CodeFile f in m.Files) f.Sha256 = f.Sha256.ToLowerInvariant();
            return m;
        }

        private static string Sha(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Returns the body of a successful response; an error status makes GetResponse throw
        /// WebException, which each caller catches.
        /// </summary>
        private byte[] Get(string path)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(Site, path));
            request.UserAgent = userAgent;
            request.Timeout = request.ReadWriteTimeout = 15000;
            string cookie = host.CookieHeader();
            // The host's cookies go on each request, so a session the browser holds also covers
            // Vault's requests.
            if (!string.IsNullOrEmpty(cookie)) request.Headers[HttpRequestHeader.Cookie] = cookie;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // Several Set-Cookie headers come back joined into one comma-separated string, and
                // the host gets that whole string.
                string setCookie = response.Headers[HttpResponseHeader.SetCookie];
                if (!string.IsNullOrEmpty(setCookie)) host.StoreCookies(setCookie);
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
