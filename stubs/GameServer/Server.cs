// Stand-in for the game's site and download host, on 127.0.0.1. Its data folder holds pack/ (the
// files that it serves as one archive, pack/game.zip, with Range, and its sha256 beside it) and
// releases/NAME/ (the code of each release; the last name in ordinal order is the current one).
// It sets a session cookie (api/session), serves the release list computed at each request from
// the current release's files (api/releases, only to a session) and those files
// (code/NAME/PATH), and, given a launcher exe, the update list computed from that file at start
// (update/downloads.json: version, size, sha256) with the exe as it is now (update/launcher.exe).
// Usage: GameServer.exe PORT DATA_FOLDER [LAUNCHER_EXE]
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GameServer
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string data;
        private readonly string exe;
        private readonly byte[] pack;
        private readonly string updates;
        private readonly ConcurrentDictionary<string, bool> sessions = new ConcurrentDictionary<string, bool>();

        public Server(int port, string dataFolder, string launcherExe)
        {
            data = Path.GetFullPath(dataFolder);
            exe = launcherExe;
            pack = Archive(Path.Combine(data, "pack"));
            if (exe != null)
            {
                // Computed once: an exe replaced afterwards no longer matches the list.
                byte[] bytes = File.ReadAllBytes(exe);
                var info = FileVersionInfo.GetVersionInfo(exe);
                updates = "{\"files\":[{\"platform\":\"windows\",\"url\":\"launcher.exe\",\"version\":\"" + info.FileMajorPart + "." +
                    info.FileMinorPart + "." + info.FileBuildPart + "\",\"bytes\":" + bytes.Length + ",\"sha256\":\"" + Sha(bytes) + "\"}]}";
            }
            Address = new Uri("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add(Address.AbsoluteUri);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public Uri Address { get; private set; }

        /// <summary>Each request answered, as printed: "GET /path [Range] -> status length".</summary>
        public ConcurrentQueue<string> Seen { get; } = new ConcurrentQueue<string>();

        public static void Main(string[] args)
        {
            using (var server = new Server(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null))
            {
                Console.WriteLine("game site at " + server.Address + " from " + server.data);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose() { listener.Close(); }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            string range = request.Headers["Range"];
            int status = 200;
            byte[] body;
            try
            {
                if (path == "/api/session")
                {
                    string token = Guid.NewGuid().ToString("N");
                    sessions[token] = true;
                    response.Headers.Add("Set-Cookie", "session=" + token + "; Path=/; HttpOnly");
                    body = Encoding.UTF8.GetBytes("{}");
                }
                else if (path == "/api/releases")
                {
                    var cookie = request.Cookies["session"];
                    if (cookie == null || !sessions.ContainsKey(cookie.Value)) { status = 401; body = Encoding.UTF8.GetBytes("no session"); }
                    else body = Encoding.UTF8.GetBytes(Releases());
                }
                else if (path.StartsWith("/code/", StringComparison.Ordinal))
                {
                    string file = Path.GetFullPath(Path.Combine(data, "releases", path.Substring(6)));
                    if (!file.StartsWith(Path.Combine(data, "releases") + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file)) status = 404;
                    body = status == 404 ? new byte[0] : File.ReadAllBytes(file);
                }
                else if (path == "/pack/game.zip") body = Ranged(pack, range, response, out status);
                else if (path == "/pack/game.zip.sha256") body = Encoding.ASCII.GetBytes(Sha(pack));
                else if (path == "/update/downloads.json" && exe != null) body = Encoding.UTF8.GetBytes(updates);
                else if (path == "/update/launcher.exe" && exe != null) body = File.ReadAllBytes(exe);
                else { status = 404; body = new byte[0]; }
            }
            catch (Exception e) { status = 500; body = Encoding.UTF8.GetBytes(e.Message); }
            string line = request.HttpMethod + " " + path + (range != null ? " [" + range + "]" : "") + " -> " + status + " " + body.Length;
            Seen.Enqueue(line);
            Console.WriteLine(line);
            try
            {
                response.StatusCode = status;
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception) { }
        }

        // "bytes=N-" or "bytes=N-M": 206 with that part, 416 past the end; no Range: the whole file.
        private static byte[] Ranged(byte[] file, string range, HttpListenerResponse response, out int status)
        {
            status = 200;
            response.Headers.Add("Accept-Ranges", "bytes");
            if (range == null || !range.StartsWith("bytes=", StringComparison.Ordinal)) return file;
            string[] spec = range.Substring(6).Split('-');
            long start, end = file.Length - 1;
            if (!long.TryParse(spec[0], out start)) return file;
            if (spec.Length > 1 && spec[1].Length > 0) end = Math.Min(end, long.Parse(spec[1]));
            if (start > end) { status = 416; return new byte[0]; }
            status = 206;
            response.Headers.Add("Content-Range", "bytes " + start + "-" + end + "/" + file.Length);
            return file.Skip((int)start).Take((int)(end - start + 1)).ToArray();
        }

        private string Releases()
        {
            string root = Path.Combine(data, "releases");
            string release = Directory.GetDirectories(root).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).Last();
            string dir = Path.Combine(root, release);
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => "{\"path\":\"" + f.Substring(dir.Length).Replace('\\', '/') + "\",\"sha256\":\"" + Sha(File.ReadAllBytes(f)) + "\"}");
            return "{\"release\":\"" + release + "\",\"files\":[" + string.Join(",", files) + "]}";
        }

        private static byte[] Archive(string folder)
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                        using (Stream entry = zip.CreateEntry(file.Substring(folder.Length + 1).Replace('\\', '/')).Open())
                        {
                            byte[] bytes = File.ReadAllBytes(file);
                            entry.Write(bytes, 0, bytes.Length);
                        }
                return ms.ToArray();
            }
        }

        private static string Sha(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }
    }
}
