using System;
using System.Windows.Forms;

namespace MelriRix
{
    internal static class Program
    {
        /// <summary>
        /// --site points the game site and the pack at this machine (an http loopback address);
        /// --debug-port opens the browser's remote debugging on that port;
        /// --update-manifest points the launcher's update list at this machine.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Updater.Finish();
            Vault.Site = new Uri(Updater.LoopbackFrom(args, "--site", Vault.Site.AbsoluteUri));
            string packUrl = new Uri(Vault.Site, "pack/game.zip").AbsoluteUri;
            int at = Array.IndexOf(args, "--debug-port");
            int debugPort;
            if (at < 0 || at + 1 >= args.Length || !int.TryParse(args[at + 1], out debugPort)) debugPort = 0;
            Application.EnableVisualStyles();
            Application.Run(new LauncherForm(debugPort, Updater.ManifestFrom(args), packUrl));
        }
    }
}
