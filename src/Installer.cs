/*
 * Fixes where the launcher lives and keeps its data. That is its own exe and folder, plus a
 * per-user MelriRix folder under LocalApplicationData with a WebView2 profile folder inside. It
 * also reads embedded resources into memory.
 */
using System;
using System.IO;
using System.Reflection;

namespace MelriRix
{
    internal static class Installer
    {
        public static readonly string ExePath = typeof(Installer).Assembly.Location;
        public static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelriRix");
        public static readonly string ProfileDir = Path.Combine(DataDir, "WebView2");
        public static readonly string LoaderDir = Path.GetDirectoryName(ExePath);

        // A store package is installed under WindowsApps.
        public static bool Packaged
        {
            // Matched without regard to case anywhere in the exe's full path.
            get { return ExePath.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0; }
        }

        public static byte[] Resource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (MemoryStream ms = new MemoryStream())
            {
                // A name with no embedded resource gives a null stream, and this line then throws.
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
