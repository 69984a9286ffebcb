using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MelriRix
{
    /// <summary>The game pack: one large archive of the game's files, downloaded once.</summary>
    internal static class PackStore
    {
        /// <summary>The room a download needs: the pack is kept at under 2 GiB.</summary>
        public const long PackBytes = 2L << 30;

        public static readonly string PackPath = Path.Combine(Installer.DataDir, "game.pack");
        // The download goes to a partial file, renamed onto PackPath once checked.
        private static readonly string PartPath = PackPath + ".part";

        public static bool Ready { get { return File.Exists(PackPath); } }

        public static long MissingSpace()
        {
            Directory.CreateDirectory(Installer.DataDir);
            long have = File.Exists(PartPath) ? new FileInfo(PartPath).Length : 0;
            // The drive (or, off Windows, the mount) that holds the pack: the longest root its path starts with.
            string full = Path.GetFullPath(PackPath);
            long free = DriveInfo.GetDrives().Where(d => full.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.Name.Length).First().AvailableFreeSpace;
            return Math.Max(0, PackBytes - have - free);
        }

        /// <summary>
        /// Resumes a partial file with a Range request; reports (done, total) in bytes, then
        /// (-1, 0) while the file is checked against the sha256 the site lists beside it.
        /// </summary>
        public static void Download(string url, Action<long, long> progress, CancellationToken token)
        {
            Directory.CreateDirectory(Installer.DataDir);
            long have = File.Exists(PartPath) ? new FileInfo(PartPath).Length : 0;
            HttpWebRequest request = Request(url);
            if (have > 0) request.AddRange(have);
            using (token.Register(request.Abort))
            {
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (Stream body = response.GetResponseStream())
                    {
                        // A 200 to a Range request is the whole file again: start over.
                        if (response.StatusCode != HttpStatusCode.PartialContent) have = 0;
                        long total = have + response.ContentLength;
                        using (FileStream file = new FileStream(PartPath, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                        {
                            byte[] buffer = new byte[81920];
                            long done = have, shown = -1;
                            progress(done, total);
                            int n;
                            while ((n = body.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                file.Write(buffer, 0, n);
                                done += n;
                                // Reported once per thousandth, enough to move the bar.
                                long step = total > 0 ? done * 1000 / total : done >> 20;
                                if (step != shown) { shown = step; progress(done, total); }
                            }
                        }
                    }
                }
                catch (WebException) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
                catch (IOException) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            }

            progress(-1, 0);
            string expected;
            HttpWebRequest check = Request(url + ".sha256");
            using (WebResponse response = check.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.ASCII))
                expected = reader.ReadToEnd().Trim();
            string got;
            using (SHA256 sha = SHA256.Create())
            using (FileStream file = File.OpenRead(PartPath))
                got = string.Concat(sha.ComputeHash(file).Select(b => b.ToString("x2")));
            if (!string.Equals(got, expected, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(PartPath);
                throw new InvalidDataException("pack check failed");
            }
            if (File.Exists(PackPath)) File.Delete(PackPath);
            File.Move(PartPath, PackPath);
        }

        private static HttpWebRequest Request(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "MelriRix/" + Updater.Current.ToString(3) + " (Windows; pack)";
            request.Timeout = request.ReadWriteTimeout = 30000;
            return request;
        }
    }
}
