/*
 * Runs the launcher inside the test process. Site is the collection fixture: it points
 * XDG_DATA_HOME at a temporary folder, copies the sample site data and starts GameServer.Server on
 * a free port. Launcher hands argument arrays to a single background STA thread that calls
 * Program.Main for each in turn, waits for the new LauncherForm, and routes every read of that
 * form through Form.Invoke. Wait polls a condition and, on timeout, throws with the launcher log
 * attached. Test parallelization is turned off for the assembly because the environment variable,
 * the data folder and the UI thread are shared by the whole process.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using MelriRix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Every test class in the "launcher" collection shares one Site, created before the first test
    /// and disposed after the last.
    /// </summary>
    [CollectionDefinition("launcher")]
    public sealed class LauncherCollection : ICollectionFixture<Site> { }

    /// <summary>
    /// A data folder of its own (set before the launcher's classes read it) and the stand-in site,
    /// serving a copy of stubs/GameServer/data that tests may change.
    /// </summary>
    public sealed class Site : IDisposable
    {
        /// <summary>
        /// The process id keeps separate test runs from sharing one folder.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "melririx-tests-" + Process.GetCurrentProcess().Id);
        public readonly string Data = Path.Combine(Root, "site");
        public readonly GameServer.Server Server;
        /// <summary>
        /// CallerFilePath is filled in at compile time, so the sample is found at
        /// tests/../stubs/GameServer/data relative to this source file.
        /// </summary>
        private static readonly string Sample = Path.Combine(Path.GetDirectoryName(Here()), "..", "stubs", "GameServer", "data");

        private static string Here([CallerFilePath] string file = "") { return file; }

        public Site()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "xdg"));
            Copy(Sample, Data);
            Server = new GameServer.Server(FreePort(), Data, null);
        }

        public string Url { get { return Server.Address.AbsoluteUri; } }

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped, so
            // nothing listens there until the port is used.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static void Copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative path is what follows from plus one separator, so from must not end
                // in a separator.
                string target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>A new user: no data folder, the sample site again.</summary>
        public void Reset()
        {
            if (Directory.Exists(Installer.DataDir)) Directory.Delete(Installer.DataDir, true);
            // Deleting first removes releases that a test added, such as r2, before the sample
            // ones are copied back.
            Directory.Delete(Path.Combine(Data, "releases"), true);
            Copy(Path.Combine(Sample, "releases"), Path.Combine(Data, "releases"));
        }

        public static int Count(string text, string part)
        {
            int n = 0;
            // The search restarts one character after each match, so overlaps count: "aaa" holds
            // "aa" twice.
            for (int at = text.IndexOf(part); at >= 0; at = text.IndexOf(part, at + 1)) n++;
            return n;
        }

        public static string LogText()
        {
            string file = Path.Combine(Installer.DataDir, "launcher.log");
            // Before the launcher has written anything, the log reads as an empty string.
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        public void Dispose()
        {
            Server.Dispose();
            // Files still held open must not fail the fixture's disposal.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The launcher as Program.Main runs it. Mono posts every await's continuation to the first
    /// thread that ran a window, so each start runs on that one thread, one after another.
    /// </summary>
    public sealed class Launcher : IDisposable
    {
        private static readonly BlockingCollection<string[]> Starts = new BlockingCollection<string[]>();
        /// <summary>
        /// The static initializer starts the UI thread the first time Launcher is used.
        /// </summary>
        private static readonly Thread Ui = Start();
        public readonly Form Form;

        private static Thread Start()
        {
            // Each Main runs to its end before the next argument array is taken; the thread is a
            // background thread so it does not keep the test process alive.
            var thread = new Thread(() => { foreach (string[] args in Starts.GetConsumingEnumerable()) Program.Main(args); }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        public Launcher(params string[] args)
        {
            // Waiting until no LauncherForm is open keeps the new Form from being the previous
            // test's window.
            Wait(() => OpenLaunchers().Length == 0, "the last window to close");
            Starts.Add(args);
            Wait(() => OpenLaunchers().Length > 0, "the window");
            Form = OpenLaunchers()[0];
        }

        private static Form[] OpenLaunchers()
        {
            // The UI thread may change OpenForms while it is being enumerated; the empty array
            // then just makes the caller poll again.
            try { return Application.OpenForms.Cast<Form>().Where(f => f is LauncherForm).ToArray(); }
            catch (InvalidOperationException) { return new Form[0]; }
        }

        /// <summary>
        /// Invoke runs the delegate on the form's UI thread and blocks until it returns.
        /// </summary>
        public T On<T>(Func<T> read) { return (T)Form.Invoke(read); }
        public void On(Action act) { Form.Invoke(act); }

        public T Field<T>(string name)
        {
            // The name must match a non-public instance field of LauncherForm, or GetField returns
            // null and the read fails.
            return On(() => (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form));
        }

        public void SetField(string name, object value)
        {
            On(() => typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value));
        }

        public CoreWebView2Controller Controller { get { return Field<CoreWebView2Controller>("controller"); } }
        public CoreWebView2 Web { get { return Controller.CoreWebView2; } }

        /// <summary>The game is on screen: the splash is gone.</summary>
        public void WaitForGame()
        {
            // IsDisposed is checked before On because Invoke cannot run on a disposed form; the
            // first Panel is the splash.
            Wait(() => !Form.IsDisposed && On(() => Controller != null && !Form.Controls.OfType<Panel>().First().Visible), "the game page");
        }

        /// <summary>A request as the page makes it; the response the launcher set, or null when it left it to the network.</summary>
        public CoreWebView2WebResourceResponse Request(string uri, string method = "GET", string headers = null,
            CoreWebView2WebResourceContext context = CoreWebView2WebResourceContext.Other)
        {
            var web = Web;
            // The request is started on the UI thread, and the test thread then waits up to 10
            // seconds for its task.
            var pending = On(() => web.Request(uri, method, headers, context));
            Assert.True(pending.Wait(10000), "no answer to " + uri);
            return pending.Result;
        }

        /// <summary>A message box over the launcher, closed as its button would.</summary>
        public static void CloseDialog()
        {
            Form dialog = null;
            // Any open form that is not a LauncherForm is taken to be the message box.
            Wait(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is LauncherForm))) != null, "a message box");
            dialog.Invoke(new Action(dialog.Close));
        }

        public static void Wait(Func<bool> condition, string what, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                // The log is attached so a timeout shows how far the launcher got; the default
                // limit is 20 seconds, polled every 50 ms.
                if (DateTime.UtcNow > until) throw new TimeoutException("waited for " + what + "\n" + Site.LogText());
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // The window may close itself between the check and the call, so those two exceptions
            // are ignored; waiting afterwards lets the next Launcher start cleanly.
            try { if (!Form.IsDisposed) On(() => Form.Close()); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
            Wait(() => OpenLaunchers().Length == 0, "the window to close");
        }
    }
}
