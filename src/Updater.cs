/*
 * Keeps the launcher executable current from a JSON download list. CheckAsync runs Check on a
 * worker thread, which reads the list, takes the first windows entry and goes on only when that
 * version is newer than the running assembly's. The payload's address, size and SHA-256 are
 * checked before the download and again after it, and then the file's own version resource. Only
 * after that is the running exe renamed to "<exe>.old" and the new file moved into its place.
 * Finish, called on a later start, removes those leftovers and syncs the uninstall entry's
 * version, while a named mutex keeps two processes from swapping at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace MelriRix
{
    internal static class Updater
    {
        public const string ManifestUrl = "https://updates.example/download/downloads.json";
        public const string DownloadHost = "dl.updates.example";

        /// <summary>
        /// Staging and backup names sit beside the executable, and Check and Finish both use them.
        /// </summary>
        private static readonly string NewPath = Installer.ExePath + ".new";
        private static readonly string OldPath = Installer.ExePath + ".old";
        private static readonly string LogFile = Path.Combine(Installer.DataDir, "update.log");

        /// <summary>
        /// Compared against the list only through Normal, so the revision part never counts.
        /// </summary>
        public static Version Current { get { return Assembly.GetExecutingAssembly().GetName().Version; } }

        [DataContract]
        private sealed class Manifest
        {
            [DataMember(Name = "files")]
            public FileEntry[] Files { get; set; }
        }

        /// <summary>
        /// One element of the list's files array, and Check uses only the first one whose platform
        /// is windows.
        /// </summary>
        [DataContract]
        private sealed class FileEntry
        {
            [DataMember(Name = "platform")]
            public string Platform { get; set; }
            [DataMember(Name = "url")]
            public string Url { get; set; }
            [DataMember(Name = "version")]
            public string Version { get; set; }
            [DataMember(Name = "bytes")]
            public long Bytes { get; set; }
            [DataMember(Name = "sha256")]
            public string Sha256 { get; set; }
        }

        // An update moves the running binary onto "<exe>.old", which can't be deleted
        // while its image is still mapped, so the next start clears it (and "<exe>.new").
        public static void Finish()
        {
            try { if (File.Exists(OldPath)) File.Delete(OldPath); } catch { }
            try { if (File.Exists(NewPath)) File.Delete(NewPath); } catch { }
            // Add/Remove Programs show the install-time version; keep it on the running one.
            try
            {
                using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MelriRix", true))
                {
                    string shown = Current.ToString(3);
                    // Writes only when the value differs, and a missing key (uninstall null) is
                    // left alone. Any registry error is swallowed, like the deletes above.
                    if (uninstall != null && uninstall.GetValue("DisplayVersion") as string != shown)
                        uninstall.SetValue("DisplayVersion", shown);
                }
            }
            catch { }
        }

        public static string ManifestFrom(string[] args)
        {
            return LoopbackFrom(args, "--update-manifest", ManifestUrl);
        }

        /// <summary>
        /// Only an absolute http loopback address replaces the default. Anything else, or a
        /// flag with no value, falls back to it.
        /// </summary>
        public static string LoopbackFrom(string[] args, string flag, string fallback)
        {
            int at = Array.IndexOf(args, flag);
            if (at < 0 || at + 1 >= args.Length) return fallback;
            Uri loop;
            if (!Uri.TryCreate(args[at + 1], UriKind.Absolute, out loop) ||
                loop.Scheme != Uri.UriSchemeHttp || !loop.IsLoopback) return fallback;
            return loop.AbsoluteUri;
        }

        public static Task<Version> CheckAsync(string manifestUrl)
        {
            return Task.Run(() =>
            {
                // Any failure, a malformed URL included, is logged and becomes null, which looks
                // the same as up to date or busy. A non-null result is the version just installed.
                try { return Check(new Uri(manifestUrl)); }
                catch (Exception ex) { Log("failed: " + ex.Message); return null; }
            });
        }

        private static Version Check(Uri manifestUrl)
        {
            // A missing files array counts as empty and so ends in the exception below.
            FileEntry payload = (Read<Manifest>(manifestUrl).Files ?? new FileEntry[0])
                .FirstOrDefault(f => f.Platform == "windows");
            Version latest;
            if (payload == null || !Version.TryParse(payload.Version, out latest))
                throw new InvalidDataException("no windows entry in " + manifestUrl);
            // Example: the list says 1.4 and the running build is 1.4.0.7. Normal gives 1.4.0 for
            // both, so nothing is downloaded.
            if (Normal(latest) <= Normal(Current))
            {
                Log("up to date: " + Current.ToString(3) + " (latest " + payload.Version + ")");
                return null;
            }
            // The file must come from the list's own site or from the download host.
            Uri url = new Uri(manifestUrl, payload.Url);
            bool sameSite = url.Scheme == manifestUrl.Scheme && url.Host == manifestUrl.Host &&
                            url.Port == manifestUrl.Port;
            // The download host only over HTTPS on its default port.
            bool downloadHost = url.Scheme == Uri.UriSchemeHttps && url.Host == DownloadHost &&
                                url.IsDefaultPort;
            if (!sameSite && !downloadHost)
                throw new InvalidDataException("file outside the list's site: " + url);
            // Requires exactly 64 hex digits and a declared size from 1 byte up to 64L << 20 =
            // 67,108,864 bytes (64 MiB).
            if ((payload.Sha256 ?? "").Any(ch => !Uri.IsHexDigit(ch)) ||
                payload.Sha256.Length != 64 || payload.Bytes <= 0 || payload.Bytes > 64L << 20)
                throw new InvalidDataException("bad size/sha256 in the list");

            using (Mutex busy = new Mutex(false, @"Local\MelriRix.Update"))
            {
                // Zero timeout, so a second process finding the mutex held gives up at once rather
                // than waiting.
                if (!busy.WaitOne(0)) { Log("another window is updating"); return null; }
                try
                {
                    byte[] bytes = Get(url, 120000);
                    if (bytes.Length != payload.Bytes)
                        throw new InvalidDataException(string.Format("size {0} ≠ {1}", bytes.Length, payload.Bytes));
                    string got;
                    using (SHA256 sha = SHA256.Create())
                        got = string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
                    if (!string.Equals(got, payload.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("sha256 mismatch " + got);
                    File.WriteAllBytes(NewPath, bytes);
                    // Reads the version resource of the written file. The product name must match,
                    // and its major.minor.build must equal the list's version, so a correctly
                    // hashed but mislabelled file is still refused.
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(NewPath);
                    Version inner = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
                    if (info.ProductName != "MelriRix" || Normal(inner) != Normal(latest))
                    {
                        File.Delete(NewPath);
                        throw new InvalidDataException(string.Format("downloaded file is {0} {1}", info.ProductName, inner));
                    }
                    if (File.Exists(OldPath)) File.Delete(OldPath);
                    // The running exe can be renamed but not overwritten, so it moves aside first.
                    // If moving the new file in fails, the old one is moved back and the error
                    // rethrown.
                    File.Move(Installer.ExePath, OldPath);
                    try { File.Move(NewPath, Installer.ExePath); }
                    catch { File.Move(OldPath, Installer.ExePath); throw; }
                    Log("installed " + payload.Version + " over " + Current.ToString(3) + " (" +
                        bytes.Length + " B, sha256 " + got + "); runs from the next start");
                    return latest;
                }
                catch
                {
                    // Any failure after the lock removes the staging file, and the finally then
                    // releases the mutex.
                    try { File.Delete(NewPath); } catch { }
                    throw;
                }
                finally { busy.ReleaseMutex(); }
            }
        }

        private static Version Normal(Version v) { return new Version(v.Major, v.Minor, Math.Max(0, v.Build)); }

        private static T Read<T>(Uri url)
        {
            // The list is fetched with a 15 s timeout, the payload in Check with 120 s.
            using (MemoryStream ms = new MemoryStream(Get(url, 15000)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }

        private static byte[] Get(Uri url, int timeoutMs)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Bypasses any cache so a stale list or file isn't reused, and the timeout applies
            // both to waiting for the response and to each read.
            request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            request.UserAgent = "MelriRix/" + Current.ToString(3) + " (Windows; launcher update)";
            request.Timeout = request.ReadWriteTimeout = timeoutMs;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                // The whole body is buffered in memory, and its length is compared with the list's
                // size only afterwards in Check.
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static void Log(string line)
        {
            try
            {
                Directory.CreateDirectory(Installer.DataDir);
                // WriteAllText replaces the file, so update.log holds only the latest line.
                // Logging errors are ignored so they never fail an update.
                File.WriteAllText(LogFile,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
