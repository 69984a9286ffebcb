/*
 * Maps a file path's extension to a MIME type, ignoring case, with application/octet-stream for
 * any extension not listed. It also tells whether a MIME type is text.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelriRix
{
    internal static class Mime
    {
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".js", "text/javascript" }, { ".mjs", "text/javascript" },
            { ".css", "text/css" }, { ".json", "application/json" }, { ".txt", "text/plain" }, { ".xml", "text/xml" },
            { ".svg", "image/svg+xml" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" }, { ".webp", "image/webp" }, { ".ico", "image/x-icon" }, { ".wasm", "application/wasm" },
            { ".mp3", "audio/mpeg" }, { ".ogg", "audio/ogg" }, { ".wav", "audio/wav" }, { ".mp4", "video/mp4" },
            { ".webm", "video/webm" }, { ".woff", "font/woff" }, { ".woff2", "font/woff2" }, { ".ttf", "font/ttf" },
        };

        public static string For(string path)
        {
            string type;
            // A path with no extension gives "", which is no key, so "/LICENSE" gets
            // application/octet-stream, while "/a/Main.JS" gets text/javascript.
            return Types.TryGetValue(Path.GetExtension(path), out type) ? type : "application/octet-stream";
        }

        public static bool Text(string mime)
        {
            // Only exact strings count here: "text/html; charset=utf-8" passes by its prefix, but
            // "application/json; charset=utf-8" does not.
            return mime.StartsWith("text/", StringComparison.Ordinal) || mime == "application/json" || mime == "image/svg+xml";
        }
    }
}
