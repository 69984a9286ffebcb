/*
 * Hosts the game page in a WebView2 window and serves the page's same-origin GET requests from a
 * local Vault opened over a downloaded game pack, not from the network. Boot runs the startup
 * steps in order: start the browser on the shared profile, download the pack if needed, open the
 * vault, set the cookie, read the release list, then navigate and start the polls. Retry re-enters
 * Boot after a failure. Once the page is shown, timers, window activation and messages from the
 * injected Shim script trigger release-list reads, and CheckUpdate then reloads the page, shows an
 * update bar or leaves the update to the page. The form is also the vault's cookie host, passing
 * cookies between the WebView and the vault, and it keeps window placement and fullscreen across
 * runs in a small text file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Timer = System.Windows.Forms.Timer;

namespace MelriRix
{
    /// <summary>
    /// As the ICookieHost, CookieHeader and StoreCookies may be called off the UI thread. Both
    /// reach the WebView only through the captured UI context.
    /// </summary>
    internal sealed class LauncherForm : Form, ICookieHost
    {
        /// <summary>
        /// Native call used only in OnHandleCreated. Its return value is ignored.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        // Tells the host whether the top-level page is in the game world (a body without the 'login' class).
        private const string Shim = "(function(){if(window.top!==window)return;var w=null;function s(){var b=document.body,v=!!b&&!b.classList.contains('login');if(v!==w){w=v;try{chrome.webview.postMessage(v?'world:1':'world:0')}catch(e){}}}function o(){s();new MutationObserver(s).observe(document.body,{attributes:true,attributeFilter:['class']})}if(document.body)o();else document.addEventListener('DOMContentLoaded',o)})();";
        // High-performance GPU: laptops otherwise keep Yulgang on the integrated GPU.
        private const string BrowserArgs = "--autoplay-policy=no-user-gesture-required --force_high_performance_gpu " +
            "--ignore-gpu-blocklist " +
            "--disable-background-timer-throttling " +
            "--disable-backgrounding-occluded-windows --disable-features=CalculateNativeWinOcclusion,IntensiveWakeUpThrottling,UseEcoQoSForBackgroundProcess";
        // Options of earlier releases, so a browser one of them started can still be joined.
        private static readonly string[] EarlierBrowserArgs = new[]
        {
            "--autoplay-policy=no-user-gesture-required --force_high_performance_gpu --ignore-gpu-blocklist --disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows --disable-features=CalculateNativeWinOcclusion,IntensiveWakeUpThrottling,UseEcoQoSForBackgroundProcess",
        };
        /// <summary>
        /// HRESULT that StartWebView treats as the profile's browser refusing the offered options.
        /// Any other error from creating the environment or controller escapes the retry loop and
        /// reaches TryStartWebView.
        /// </summary>
        private const int ErrorInvalidState = unchecked((int)0x8007139F);
        /// <summary>
        /// Also used as the WebView's default background, so the splash and an unpainted page share
        /// one colour.
        /// </summary>
        private static readonly Color Background = Color.FromArgb(9, 12, 15);
        private static readonly Color Gold = Color.FromArgb(217, 199, 154);
        /// <summary>
        /// SameOrigin compares scheme, host and port against this Uri. StoreCookies also parses
        /// Set-Cookie headers for this Uri.
        /// </summary>
        private readonly Uri origin = new Uri("https://play.melririx.com");
        /// <summary>
        /// Cancelled in OnFormClosing. Only the pack download observes it, and Begin returns
        /// quietly when that download is cancelled.
        /// </summary>
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        /// <summary>
        /// A value above zero appends a remote-debugging-port switch to whichever option set is
        /// tried.
        /// </summary>
        private readonly int debugPort;
        /// <summary>
        /// When null, Begin skips the launcher update check.
        /// </summary>
        private readonly string updateManifest;
        private readonly string packUrl;
        /// <summary>
        /// Docked on top and 40 px high. While it is visible, FitWebView pushes the WebView down by
        /// its height. A left mouse press runs TapUpdate.
        /// </summary>
        private readonly Label updateBar = new Label
        {
            Dock = DockStyle.Top, Height = 40, Visible = false,
            Text = "มีอัปเดต แตะเพื่อโหลดใหม่",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(20, 16, 8),
            BackColor = Color.FromArgb(217, 186, 110),
            Cursor = Cursors.Hand,
        };
        /// <summary>
        /// Assigned only as the last step of a successful StartWebView, so Begin treats null as
        /// "browser not started yet". It is cleared again when the browser process exits.
        /// </summary>
        private CoreWebView2Environment environment;
        /// <summary>
        /// Assigned before the rest of the WebView setup, so TryStartWebView can close a controller
        /// whose setup threw partway.
        /// </summary>
        private CoreWebView2Controller controller;
        /// <summary>
        /// Captured in OnShown. Until then Say runs its action inline, and CookieHeader returns
        /// only its cached value.
        /// </summary>
        private SynchronizationContext ui;
        private TaskScheduler uiScheduler;
        /// <summary>
        /// Read from thread-pool work in OnWebResourceRequested. Each user copies it into a local
        /// before use.
        /// </summary>
        private volatile Vault vault;
        private const int CookieFreshSec = 60;
        private volatile string cookies;           // the WebView's cookies as last read
        /// <summary>
        /// UTC ticks of the last cookie read. Zero forces the next CookieHeader call to read again.
        /// Interlocked is used because pool threads read it.
        /// </summary>
        private long cookiesAt;
        /// <summary>
        /// Incremented on the UI thread after StoreCookies writes cookies. A read that began before
        /// that write sees a changed value and does not overwrite the cache.
        /// </summary>
        private int cookieGen;                     // avoids losing a concurrent write
        private string userAgent;
        /// <summary>
        /// Set while Boot runs. It stops Retry from re-entering, and ReadList skips while it is
        /// set.
        /// </summary>
        private bool booting;
        /// <summary>
        /// Set by the first NavigationCompleted and cleared when the browser process exits.
        /// CheckUpdate does nothing while it is false.
        /// </summary>
        private bool shown;
        private bool updateChecked;
        private Timer manifestPoll;
        private Timer foregroundPoll;
        /// <summary>
        /// Remaining one-minute polls, counted down by the manifest timer.
        /// </summary>
        private int pollsLeft;
        private volatile string servedRelease;     // the release of the page that was served
        private volatile string servedCode;        // the code print of that page
        /// <summary>
        /// Set and cleared by the Shim's world messages, and cleared on every game-page navigation.
        /// CheckUpdate uses it to choose between the bar and a reload.
        /// </summary>
        private bool inWorld;
        /// <summary>
        /// True while a ReadList task runs. It is cleared in the UI-thread continuation.
        /// </summary>
        private bool listBusy;
        /// <summary>
        /// Time of the last list read attempt, successful or not. ReadList measures its minimum gap
        /// from here.
        /// </summary>
        private DateTime lastListAttempt = DateTime.MinValue;
        private bool checkWhenRestored;            // a check the window could not answer minimized
        private FormWindowState lastState;         // to see a minimized window come back
        private const string UpdateTap =           // what the update bar asks the page to do
            "(window.__ygRestart311&&__ygRestart311.refresh)?__ygRestart311.refresh('shell'):location.reload()";
        /// <summary>
        /// The splash controls below are laid out by LayoutSplash whenever the splash panel lays
        /// out.
        /// </summary>
        private readonly Panel splash = new Panel { Dock = DockStyle.Fill, BackColor = Background };
        private readonly PictureBox emblem = new PictureBox { Size = new Size(200, 200), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Background };
        private readonly Label status = new Label { AutoSize = false, Size = new Size(760, 84), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Gold, BackColor = Background };
        private readonly ProgressBar bar = new ProgressBar { Size = new Size(420, 10), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
        private readonly Button retry = new Button { Size = new Size(160, 40), Text = "ลองใหม่", Visible = false, FlatStyle = FlatStyle.Flat, ForeColor = Gold, BackColor = Color.FromArgb(30, 36, 42) };
        /// <summary>
        /// Whether the window is borderless and screen-sized. Only SetFullscreen changes it.
        /// </summary>
        private bool fullscreen;
        private bool fullscreenByPage;             // fullscreen entered by the page, left together with it
        private bool startFullscreen;              // restored from last run
        /// <summary>
        /// Captured on entering fullscreen and restored on leaving it. OnFormClosing saves them
        /// when the window closes fullscreen.
        /// </summary>
        private FormWindowState restoreState;
        private Rectangle restoreBounds;
        /// <summary>
        /// Static because the loader folder is set once per process, even when the WebView is
        /// started again after a browser exit.
        /// </summary>
        private static bool loaderSet;
        /// <summary>
        /// The option set last accepted in this process. StartWebView tries it first when no
        /// running browser on the profile can be matched.
        /// </summary>
        private static string usedArgs;
        /// <summary>
        /// Holds the comma-separated placement written by OnFormClosing and read by
        /// RestorePlacement.
        /// </summary>
        private static readonly string PlacementFile = Path.Combine(Installer.DataDir, "window.txt");

        /// <summary>
        /// Builds the splash and the update bar and restores the saved placement. The WebView
        /// itself is not created until OnShown.
        /// </summary>
        public LauncherForm(int debugPort, string updateManifest, string packUrl)
        {
            this.debugPort = debugPort;
            this.updateManifest = updateManifest;
            this.packUrl = packUrl;
            Text = "MelriRix";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Background;
            // With scaling off, the pixel sizes given here and in LayoutSplash are used as they
            // stand.
            AutoScaleMode = AutoScaleMode.None;
            MinimumSize = new Size(640, 400);
            StartPosition = FormStartPosition.Manual;
            // Runs before the handle exists. It sets Bounds and WindowState directly, and the
            // saved fullscreen flag waits in startFullscreen for OnLoad.
            RestorePlacement();
            // The image reads its stream for as long as it lives: the stream is left open.
            emblem.Image = Image.FromStream(new MemoryStream(Installer.Resource("yg.emblem")));
            status.Font = new Font("Leelawadee UI", 12f);
            retry.FlatAppearance.BorderColor = Gold;
            retry.Font = new Font("Leelawadee UI", 11f);
            // Boot's booting flag keeps a second click from starting a parallel run.
            retry.Click += async (_, __) => await Boot();

            splash.Controls.AddRange(new Control[] { emblem, status, bar, retry });
            splash.Layout += (_, __) => LayoutSplash();
            Controls.Add(splash);
            updateBar.Font = new Font("Leelawadee UI", 13f, FontStyle.Bold);
            updateBar.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) TapUpdate(); };
            Controls.Add(updateBar);
            // Brought to the front so the top-docked bar stays above the fill-docked splash.
            updateBar.BringToFront();
            // Keeps the WebView fitted to the client area, hides it while minimized once the game
            // is shown, and treats leaving the minimized state as a resume.
            Resize += (_, __) =>
            {
                FitWebView();
                // Leaving the minimized state is a foreground moment: ask the server and the page
                // rather than wait for the poll to reach them.
                var prev = lastState;
                lastState = WindowState;
                // Before the game is shown the controller stays hidden. ShowGame decides its first
                // visibility.
                if (controller != null && shown) controller.IsVisible = WindowState != FormWindowState.Minimized;
                if (WindowState == FormWindowState.Minimized)
                {
                    // KeepAwake is applied again to the environment each time the window is
                    // minimized.
                    if (environment != null) KeepAwake.Apply(environment);
                }
                else if (prev == FormWindowState.Minimized)
                {
                    Resumed("restore");
                }
            };
        }

        /// <summary>
        /// Centres emblem, status, bar and retry in one column. For a 1366x800 client: cx is 683
        /// and top is max(10, 400-190) = 210. The emblem goes at (583,210), the status is 760 wide
        /// at (303,434), the bar sits at y 530 and the retry button at y 564.
        /// </summary>
        private void LayoutSplash()
        {
            int cx = splash.ClientSize.Width / 2;
            int top = Math.Max(10, splash.ClientSize.Height / 2 - 190);
            emblem.Location = new Point(cx - emblem.Width / 2, top);
            // The status width is kept between 200 and 760 pixels, with a 10 px margin on each
            // side in between.
            status.Width = Math.Max(200, Math.Min(760, splash.ClientSize.Width - 20));
            status.Location = new Point(cx - status.Width / 2, emblem.Bottom + 24);
            bar.Location = new Point(cx - bar.Width / 2, status.Bottom + 12);
            retry.Location = new Point(cx - retry.Width / 2, bar.Bottom + 24);
        }

        /// <summary>
        /// Updates the status text and the progress bar, marshalling to the UI context when called
        /// from another thread. A posted update is dropped if the form has been disposed. With
        /// total &gt; 0 the bar shows thousandths: 50 MB done of 200 MB gives 250.
        /// </summary>
        private void Say(string text, long done = 0, long total = 0)
        {
            Action action = () =>
            {
                status.Text = text;
                // done * 1000 is computed in long, so multi-gigabyte byte counts do not overflow
                // before the clamp to 0..1000.
                if (total > 0) { bar.Style = ProgressBarStyle.Continuous; bar.Maximum = 1000; bar.Value = (int)Math.Max(0, Math.Min(1000, done * 1000 / total)); }
                else bar.Style = ProgressBarStyle.Marquee;
            };
            if (ui == null || SynchronizationContext.Current == ui) action();
            else ui.Post(_ => { if (!IsDisposed) action(); }, null);
        }

        /// <summary>
        /// Callers here are on the UI thread. Say runs inline and sets a marquee, then the next
        /// lines replace it with an empty continuous bar and show Retry.
        /// </summary>
        private void Fail(string text)
        {
            Say(text);
            bar.Style = ProgressBarStyle.Continuous;
            bar.Value = 0;
            retry.Visible = true;
        }

        /// <summary>
        /// The attribute is set once the native handle exists, since the call needs the window
        /// handle.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int dark = 1;
            DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
        }

        /// <summary>
        /// Fullscreen is applied here, after the constructor has set the restored bounds and state.
        /// SetFullscreen records those as the state to return to.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (startFullscreen) SetFullscreen(true);
        }

        /// <summary>
        /// Captures the UI context and scheduler before Boot, because every later step, request
        /// continuation and cookie call depends on them.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ui = SynchronizationContext.Current;
            uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            // KeepAwake is applied to this process before the browser starts. It is applied to the
            // browser's processes later.
            KeepAwake.Apply(Process.GetCurrentProcess().Id);
            await Boot();
        }

        // Runs once; Retry re-enters it from the failure step. Each step remembers its own progress,
        // so a failure partway through never repeats what already succeeded.
        private async Task Boot()
        {
            // A second entry while a run is in progress returns at once, and booting is cleared
            // even when Begin throws.
            if (booting) return;
            booting = true;
            retry.Visible = false;
            try { await Begin(); } finally { booting = false; }
        }

        /// <summary>
        /// Each step checks whether it is already done (environment, PackStore.Ready, vault), so a
        /// retry resumes at the step that failed.
        /// </summary>
        private async Task Begin()
        {
            // A failed start has already shown its message and Retry through TryStartWebView.
            if (environment == null && !await TryStartWebView()) return;
            if (IsDisposed || controller == null) return;

            if (!PackStore.Ready)
            {
                // A positive result is the number of bytes still missing on the drive. Mb shows it
                // in whole megabytes.
                long shortage = PackStore.MissingSpace();
                if (shortage > 0)
                {
                    Fail("พื้นที่ว่างในไดรฟ์ไม่พอสำหรับไฟล์เกม ต้องการเพิ่มอีก " + Mb(shortage) + " MB\n" +
                        "ลบไฟล์ที่ไม่ใช้แล้วกด \"ลองใหม่\"");
                    return;
                }
                var started = DateTime.UtcNow;
                Say("กำลังดาวน์โหลดไฟล์เกม (ครั้งแรกครั้งเดียว)…");
                try
                {
                    // A negative done from the download callback marks the verifying phase, which
                    // shows a marquee instead of a byte count.
                    await Task.Run(() => PackStore.Download(packUrl, (done, total) =>
                        Say(done < 0 ? "กำลังตรวจสอบไฟล์เกม…" : "กำลังดาวน์โหลดไฟล์เกม (ครั้งแรกครั้งเดียว)  " + Mb(done) + " / " + Mb(total) + " MB", done < 0 ? 0 : done, done < 0 ? 0 : total),
                        closing.Token));
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    Log.Write("pack download failed: " + ex.Message);
                    Fail("ดาวน์โหลดไฟล์เกมไม่สำเร็จ (" + ex.Message + ")\n" +
                        "ตรวจอินเทอร์เน็ตแล้วกด \"ลองใหม่\" ไฟล์ที่โหลดไปแล้วจะไม่ต้องโหลดซ้ำ");
                    return;
                }
                Log.Write("pack downloaded in " + (int)(DateTime.UtcNow - started).TotalSeconds + " s");
            }

            Say("กำลังเปิดไฟล์เกม…");
            if (vault == null)
            {
                // The vault gets this form as its cookie host and the user agent built in
                // StartWebView.
                try { vault = await Task.Run(() => Vault.Open(PackStore.PackPath, this, userAgent)); }
                catch (Exception ex)
                {
                    Log.Write("vault: " + ex.GetType().Name + " " + ex.Message);
                    MessageBox.Show(this, "เปิดไฟล์เกมไม่ได้: ไฟล์เกมเสียหายหรือโปรแกรมไม่ใช่ตัวจริงจาก MelriRix\n" +
                        "กรุณาดาวน์โหลดตัวติดตั้งใหม่จาก melririx.com", "MelriRix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // A vault that cannot be opened closes the window instead of offering Retry.
                    Close();
                    return;
                }
            }

            // Cookie before manifest: the session cookie must be in place before the release list is read.
            var v = vault;
            Say("กำลังตรวจอัปเดตเกม…");
            // Recorded here so that focus or poll reads right after startup respect ReadList's
            // minimum gap.
            lastListAttempt = DateTime.UtcNow;
            // SyncCode runs only when the required manifest refresh returns true.
            await Task.Run(() =>
            {
                v.EnsureCookie();
                if (v.RefreshManifest(required: true))
                    v.SyncCode((done, total) => Say("กำลังอัปเดตเกม " + done + "/" + total, done, total));
            });
            if (IsDisposed) return;

            Say("กำลังเข้าเกม…");
            // Clears cache storage, disk cache and service workers before navigating. A failure
            // here is logged and navigation continues.
            try { await controller.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.CacheStorage | CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.ServiceWorkers); }
            catch (Exception e) { Log.Write("clear cache: " + e.Message); }
            Navigate();
            StartManifestPoll();

            // Reclaim space from old releases after the game is on screen.
            Task.Run(() => v.CollectGarbage());

            // Check after the game is on screen: never hold up a login that works for an update nobody asked for.
            if (!updateChecked && updateManifest != null)
            {
                // Set before the await, so a later Boot never checks again in this process.
                updateChecked = true;
                Version next = await Updater.CheckAsync(updateManifest);
                if (next != null && !IsDisposed)
                    Text = "MelriRix — อัปเดตตัวเข้าเกมเป็น " + next.ToString(3) + " แล้ว (มีผลเมื่อเปิดครั้งถัดไป)";
            }
        }

        /// <summary>
        /// Whole megabytes with invariant formatting, for example 52,428,800 bytes gives "50".
        /// </summary>
        private static string Mb(long bytes)
        {
            return (bytes / 1048576.0).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Wraps StartWebView so that any exception ends in a Fail message with its HRESULT,
        /// instead of escaping Begin.
        /// </summary>
        private async Task<bool> TryStartWebView()
        {
            try { return await StartWebView(); }
            catch (Exception e)
            {
                Log.Write("webview: " + e.GetType().Name + " 0x" + e.HResult.ToString("X8") + " " + e.Message);
                // If StartWebView threw after assigning the controller but before the environment,
                // that controller is closed here, so Retry starts from nothing.
                try { controller?.Close(); } catch (Exception) { }
                controller = null;
                if (!IsDisposed)
                    Fail("เปิดหน้าต่างเกมไม่สำเร็จ (0x" + e.HResult.ToString("X8") + ")\n" +
                        "กด \"ลองใหม่\" หรือปิดแล้วเปิด MelriRix ใหม่");
                return false;
            }
        }

        // The options of the profile's running browser, picked from the known sets; null when none is found.
        private static string RunningBrowserArgs(string[] known)
        {
            try
            {
                // The union of switch names. A switch found in only one set is what tells that set
                // apart from the others.
                string[] names = known.SelectMany(Switches).Distinct().ToArray();
                using (var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE Name = 'msedgewebview2.exe'"))
                using (var found = searcher.Get())
                {
                    foreach (ManagementObject process in found)
                    {
                        using (process)
                        {
                            string cmd = process["CommandLine"] as string;
                            if (cmd == null || cmd.IndexOf("--type=", StringComparison.Ordinal) >= 0 ||
                                cmd.IndexOf(Installer.ProfileDir, StringComparison.OrdinalIgnoreCase) < 0)
                                continue;
                            // Returns from the first browser process on this profile, whether or
                            // not a set matched it.
                            return known.FirstOrDefault(k =>
                            {
                                string[] own = Switches(k).ToArray();
                                return names.All(n => own.Contains(n) == HasSwitch(cmd, n));
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("webview: browser lookup " + e.GetType().Name);
            }
            return null;
        }

        /// <summary>
        /// Switch names without values, for example "--autoplay-policy=no-user-gesture-required"
        /// gives "--autoplay-policy".
        /// </summary>
        private static IEnumerable<string> Switches(string args)
        {
            return args.Split(' ').Select(a => a.Split('=')[0]);
        }

        /// <summary>
        /// The name must begin at the start, after whitespace or after a quote, and end at "=",
        /// whitespace, a quote or the end. So "--ignore-gpu-blocklist" does not match inside
        /// "--ignore-gpu-blocklist-x".
        /// </summary>
        private static bool HasSwitch(string cmd, string name)
        {
            return Regex.IsMatch(cmd, "(^|[\\s\"])" + Regex.Escape(name) + "([=\\s\"]|$)");
        }

        /// <summary>
        /// Creates the environment and controller on the shared profile and configures the WebView.
        /// It returns false after showing its own message, or closes the form when no runtime is
        /// installed.
        /// </summary>
        private async Task<bool> StartWebView()
        {
            if (!loaderSet)
            {
                // The WebView2 loader is taken from the install folder.
                CoreWebView2Environment.SetLoaderDllFolderPath(Installer.LoaderDir);
                loaderSet = true;
            }

            string runtime = null;
            try { runtime = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch (WebView2RuntimeNotFoundException) { }
            // With no runtime, the user is offered the download page and the form closes whatever
            // the answer.
            if (string.IsNullOrEmpty(runtime))
            {
                if (MessageBox.Show(this, "เครื่องนี้ยังไม่มี Microsoft Edge WebView2 Runtime ซึ่งตัวเกมต้องใช้\n" +
                        "กด OK เพื่อเปิดหน้าดาวน์โหลดของ Microsoft ติดตั้งแล้วเปิด MelriRix ใหม่",
                        "MelriRix", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                    OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                Close();
                return false;
            }

            var debug = debugPort > 0 ? " --remote-debugging-port=" + debugPort : "";

            // A browser already running on the profile only accepts the options it was started with:
            // try those first, then the options this and earlier releases used.
            string[] known = new[] { BrowserArgs }.Concat(EarlierBrowserArgs).ToArray();
            string joined = RunningBrowserArgs(known);
            // Order of attempts, without duplicates. If nothing is running and nothing was used
            // before, this is [BrowserArgs, earlier set]. If the running browser matches the
            // earlier set, it is [earlier set, BrowserArgs].
            string[] order = new[] { joined ?? usedArgs ?? BrowserArgs }.Concat(known).Distinct().ToArray();
            // These locals shadow the fields, so the fields change only once a controller is
            // actually created.
            CoreWebView2Environment environment = null;
            CoreWebView2Controller controller = null;
            // The profile's browser may be running other options or still shutting down:
            // try every known set, in a few rounds, and say so if none is accepted.
            for (int round = 0; controller == null && round < 3; round++)
            {
                // Up to three rounds, with 3 s between rounds, so each set is tried at most three
                // times.
                if (round > 0) await Task.Delay(3000);
                if (IsDisposed) return false;
                for (int i = 0; controller == null && i < order.Length; i++)
                {
                    try
                    {
                        environment = await CoreWebView2Environment.CreateAsync(null, Installer.ProfileDir,
                            new CoreWebView2EnvironmentOptions(order[i] + debug, null, null));
                        controller = await environment.CreateCoreWebView2ControllerAsync(Handle);
                        // Remembered for a restart after the browser exits, when no running
                        // browser may be left to match.
                        usedArgs = order[i];
                        if (order[i] != BrowserArgs) Log.Write("webview: joined the profile's browser with the options of an earlier release (" + Array.IndexOf(known, order[i]) + ")");
                    }
                    catch (Exception e) when (e.HResult == ErrorInvalidState)
                    {
                        Log.Write("webview: options " + Array.IndexOf(known, order[i]) + " refused (0x8007139F: the profile's browser runs other options)");
                    }
                }
            }
            if (controller == null)
            {
                Fail("มีหน้าต่าง MelriRix รุ่นก่อนอัปเดตเปิดอยู่ จึงเปิดหน้าต่างนี้ไม่ได้\n" +
                    "ปิด MelriRix ทุกหน้าต่าง แล้วกด \"ลองใหม่\"");
                return false;
            }
            // Assigned before the remaining setup so that TryStartWebView can close it if a later
            // step throws.
            this.controller = controller;
            environment.ProcessInfosChanged += (_, __) => KeepAwake.Apply(environment);
            // Hidden until the first navigation completes, so the splash stays on screen
            // meanwhile.
            controller.IsVisible = false;
            KeepAwake.Apply(environment);
            controller.DefaultBackgroundColor = Background;
            var web = controller.CoreWebView2;
            var settings = web.Settings;
            // The launcher version, plus a store tag when packaged, is appended to the default
            // user agent. Begin then passes the result to Vault.Open.
            settings.UserAgent += " YulgangNative/" + Updater.Current.ToString(3) + " (Windows)" + (Installer.Packaged ? " YulgangStore/1" : "");
            userAgent = settings.UserAgent;
            settings.IsPasswordAutosaveEnabled = true;
            settings.IsGeneralAutofillEnabled = true;
            // Context menus, zoom, browser keys, dev tools and host objects are off. Web messages
            // stay on because the Shim reports through them.
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPinchZoomEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.AreHostObjectsAllowed = false;
            settings.IsWebMessageEnabled = true;

            // Every request of every kind passes through OnWebResourceRequested, which decides
            // what the vault answers.
            web.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            web.WebResourceRequested += OnWebResourceRequested;
            // Injected into every new document. The Shim posts world:1 or world:0 only when the
            // state changes.
            await web.AddScriptToExecuteOnDocumentCreatedAsync(Shim);
            if (Installer.Packaged) await web.AddScriptToExecuteOnDocumentCreatedAsync("window.__ygWebTopup=true;");
            web.WebMessageReceived += OnWebMessage;
            // New windows are never opened in the WebView. Their address goes to OpenExternal.
            web.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
            // Navigation that is not a game page is cancelled and handed to OpenExternal. A
            // game-page navigation resets the world and update state.
            web.NavigationStarting += (_, e) =>
            {
                if (!IsGamePage(e.Uri))
                {
                    e.Cancel = true;
                    OpenExternal(e.Uri);
                    return;
                }
                inWorld = false;                    // back on lobby, back up the tree
                checkWhenRestored = false;
                ShowUpdateBar(false);
            };
            // Only the first completion has an effect, because ShowGame returns once shown is set.
            web.NavigationCompleted += (_, __) => ShowGame();
            web.ContainsFullScreenElementChanged += (_, __) => OnPageFullscreen(web.ContainsFullScreenElement);
            web.ProcessFailed += OnProcessFailed;
            controller.AcceleratorKeyPressed += OnKey;
            FitWebView();
            // Set last: from here on, Begin treats the browser as started.
            this.environment = environment;
            return true;
        }

        private void Navigate()
        {
            controller?.CoreWebView2.Navigate("https://play.melririx.com/?gateway=wss://play.melririx.com");
        }

        /// <summary>
        /// Reveals the WebView and hides the splash once, unless the window is minimized, then
        /// gives the page focus.
        /// </summary>
        private void ShowGame()
        {
            if (shown || controller == null) return;
            shown = true;
            controller.IsVisible = WindowState != FormWindowState.Minimized;
            FitWebView();
            splash.Visible = false;
            controller.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
        }

        /// <summary>
        /// Nothing happens while minimized or before a controller exists. A 1366x768 client with
        /// the bar showing gives bounds at y 40 with height 728.
        /// </summary>
        private void FitWebView()
        {
            if (controller == null || WindowState == FormWindowState.Minimized) return;
            var area = ClientRectangle;
            if (updateBar.Visible)
            {
                area.Y += updateBar.Height;
                area.Height = Math.Max(0, area.Height - updateBar.Height);
            }
            controller.Bounds = area;
        }

        /// <summary>
        /// Uri.Port gives 443 for https when no port is written, so an explicit :443 still counts
        /// as the same origin.
        /// </summary>
        private bool SameOrigin(Uri u)
        {
            return u.Scheme == origin.Scheme &&
                string.Equals(u.Host, origin.Host, StringComparison.OrdinalIgnoreCase) &&
                u.Port == origin.Port;
        }

        // CDN / API / WebSocket traffic stays the browser's.
        private static bool Network(string path)
        {
            return path.StartsWith("/game/", StringComparison.Ordinal) || path == "/health" ||
                path.StartsWith("/cdn-cgi/", StringComparison.Ordinal) || path.StartsWith("/api/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Decision path for each request: non-http(s) is left alone, another origin gets 403, and
        /// a non-GET goes to the network. Network paths go out as normal, a missing vault gives
        /// 503, and anything else is read from the vault.
        /// </summary>
        private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            var request = e.Request;
            Uri uri;
            if (!Uri.TryCreate(request.Uri, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return;
            if (!SameOrigin(uri))
            {
                e.Response = Status(403);
                return;
            }
            if (!string.Equals(request.Method, "GET", StringComparison.OrdinalIgnoreCase)) return;
            // The path is unescaped before matching, so "%2Fgame%2F" style encodings and spaces
            // are compared in their plain form.
            string path = Uri.UnescapeDataString(uri.AbsolutePath);
            if (path.Length == 0) path = "/";
            if (Network(path)) return;
            var v = vault;
            if (v == null) { e.Response = Status(503); return; }
            string range = request.Headers.Contains("Range") ? request.Headers.GetHeader("Range") : null;
            // Hand a deferral back now: reading a file off the UI thread must not stall the next GET.
            var deferral = e.GetDeferral();
            // Only the top-level document at "/" goes through ServePage. Other paths, or "/" in a
            // subresource context, resolve as plain files.
            bool page = path == "/" && e.ResourceContext == CoreWebView2WebResourceContext.Document;
            Task.Run(() => path == "/assets/client-refresh.json" ? v.RefreshStub() : page ? ServePage(v) : v.Resolve(path))
                .ContinueWith(t =>
                {
                    // Runs on the UI scheduler, where the environment creates the response. A
                    // faulted or cancelled read becomes 503. The deferral is always completed.
                    try { e.Response = Respond(t.Status == TaskStatus.RanToCompletion ? t.Result : new Vault.Hit(503, null, "text/plain"), range); }
                    catch (Exception ex) { Log.Write("respond: " + ex.GetType().Name); }
                    finally { deferral.Complete(); }
                }, uiScheduler);
        }

        // The game's document; remembers the release and code it carries.
        private Vault.Hit ServePage(Vault v)
        {
            string release, code;
            Vault.Hit hit = v.Page(out release, out code);
            // Only a page that was actually served moves the served state.
            if (hit.Body != null) { servedRelease = release; servedCode = code; Log.Write("page " + release + " " + code); }
            return hit;
        }

        /// <summary>
        /// Builds a no-store response. For a 1000-byte body: "bytes=0-499" gives 206 with bytes
        /// 0-499/1000, "bytes=-200" serves 800-999, "bytes=500-" serves 500-999, and "bytes=1200-"
        /// gives 416.
        /// </summary>
        private CoreWebView2WebResourceResponse Respond(Vault.Hit hit, string range)
        {
            if (hit.Body == null) return Status(hit.Status);
            byte[] b = hit.Body;
            int status = 200;
            int start = 0;
            int end = b.Length - 1;
            var headers = new StringBuilder("Content-Type: ").Append(hit.Mime)
                .Append(Mime.Text(hit.Mime) ? "; charset=utf-8" : "")
                .Append("\r\nCache-Control: no-store\r\nAccept-Ranges: bytes");
            // Only the first range of a request is served.
            if (range != null && range.StartsWith("bytes=", StringComparison.Ordinal) && b.Length > 0)
            {
                string[] spec = range.Substring(6).Split(',')[0].Trim().Split('-');
                if (spec.Length == 2 && (spec[0].Length > 0 || spec[1].Length > 0))
                {
                    int n;
                    // A suffix range takes the last n bytes. A suffix longer than the body starts
                    // at 0.
                    if (spec[0].Length == 0 && int.TryParse(spec[1], out n)) start = Math.Max(0, b.Length - n);
                    else if (int.TryParse(spec[0], out int s))
                    {
                        start = s;
                        // The end is clamped to the last byte, so an over-long range stops at the
                        // body's end.
                        if (spec[1].Length > 0 && int.TryParse(spec[1], out int e)) end = Math.Min(end, e);
                    }
                    if (start > end) return Status(416);
                    status = 206;
                    headers.Append("\r\nContent-Range: bytes ").Append(start).Append('-').Append(end).Append('/').Append(b.Length);
                }
            }
            // A read-only view over the body array without copying it. An empty body gives a
            // length of max(0, 0) = 0.
            return environment.CreateWebResourceResponse(new MemoryStream(b, start, Math.Max(0, end - start + 1), false),
                status, status == 206 ? "Partial Content" : "OK", headers.ToString());
        }

        /// <summary>
        /// Empty plain-text response. Any code below 400 is sent as 502, for example Status(200)
        /// becomes 502 with the phrase "Error".
        /// </summary>
        private CoreWebView2WebResourceResponse Status(int code)
        {
            string phrase = code == 503 ? "Service Unavailable" : code == 429 ? "Too Many Requests" : code == 416 ? "Range Not Satisfiable" : code == 404 ? "Not Found" : code == 403 ? "Forbidden" : "Error";
            return environment.CreateWebResourceResponse(new MemoryStream(new byte[0]), code < 400 ? 502 : code, phrase,
                "Content-Type: text/plain\r\nCache-Control: no-store");
        }

        // The WebView's cookies are read at most once a minute; StoreCookies drops the cached copy.
        public string CookieHeader()
        {
            string fresh = cookies;
            if (fresh != null && DateTime.UtcNow.Ticks - Interlocked.Read(ref cookiesAt) < CookieFreshSec * TimeSpan.TicksPerSecond) return fresh;
            var ui = this.ui;
            if (ui == null || SynchronizationContext.Current == ui) return fresh;

            // Continuations run asynchronously, so setting the result on the UI thread does not
            // run the waiting caller's code inline there.
            var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            ui.Post(async _ =>
            {
                try
                {
                    // The window can be gone by the time this runs (the process is exiting):
                    // answer at once rather than leave the caller waiting out its timeout.
                    var web = controller?.CoreWebView2;
                    if (web == null) { done.TrySetResult(null); return; }
                    // The generation is taken before the await. StoreCookies bumping it meanwhile
                    // keeps this stale read out of the cache.
                    int gen = cookieGen;
                    var list = await web.CookieManager.GetCookiesAsync("https://play.melririx.com");
                    string value = string.Join("; ", list.Select(c => c.Name + "=" + c.Value));
                    if (gen == cookieGen)
                    {
                        cookies = value;
                        Interlocked.Exchange(ref cookiesAt, DateTime.UtcNow.Ticks);
                    }
                    done.TrySetResult(value);
                }
                catch (Exception) { done.TrySetResult(null); }
            }, null);
            // On timeout or failure, the previously cached value, possibly null, is returned.
            string r = done.Task.Wait(TimeSpan.FromSeconds(5)) ? done.Task.Result : null;
            return r ?? fresh;
        }

        /// <summary>
        /// Parses a Set-Cookie header against the origin and writes each cookie into the WebView on
        /// the UI thread. A header the CookieContainer rejects is dropped entirely. The cache
        /// timestamp is cleared both before and after the write, so no read returns the old
        /// cookies.
        /// </summary>
        public void StoreCookies(string setCookie)
        {
            Interlocked.Exchange(ref cookiesAt, 0);
            ui?.Post(_ =>
            {
                var web = controller?.CoreWebView2;
                if (web == null) return;
                var jar = new CookieContainer();
                try { jar.SetCookies(origin, setCookie); }
                catch (CookieException) { return; }
                foreach (Cookie cookie in jar.GetCookies(origin))
                {
                    try { web.CookieManager.AddOrUpdateCookie(web.CookieManager.CreateCookieWithSystemNetCookie(cookie)); }
                    catch (Exception) { }
                }
                // Invalidates any cookie read that was in flight during this write.
                cookieGen++;
                Interlocked.Exchange(ref cookiesAt, 0);
            }, null);
        }

        // The page reports whether it is in the game world.
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri src;
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out src) || !SameOrigin(src)) return;
            string message;
            try { message = e.TryGetWebMessageAsString(); }
            catch (ArgumentException) { return; }
            if (message == "world:1") { inWorld = true; ReadList("world", TimeSpan.FromSeconds(30)); }
            else if (message == "world:0") { inWorld = false; if (updateBar.Visible) CheckUpdate(); }
        }

        // Until the release list has been read once, ask every minute; after that, every five minutes
        // while the window is not minimized.
        private void StartManifestPoll()
        {
            if (manifestPoll != null) return;
            pollsLeft = 60;                         // at most an hour of one-minute polls
            manifestPoll = new Timer { Interval = 60000 };
            manifestPoll.Tick += (_, __) =>
            {
                // The countdown is reached only when the first two tests pass. Starting at 60, the
                // 60th tick reaches 0, so at most 59 reads are made.
                if (vault == null || vault.LastRead != DateTime.MinValue || --pollsLeft <= 0) { manifestPoll.Stop(); return; }
                // No minimum gap here: only a busy read or Boot in progress can stop this read.
                ReadList("poll", TimeSpan.Zero);
            };
            manifestPoll.Start();
            foregroundPoll = new Timer { Interval = 300000 };
            foregroundPoll.Tick += (_, __) =>
            {
                if (WindowState != FormWindowState.Minimized) ReadList("foreground", TimeSpan.FromSeconds(60));
            };
            foregroundPoll.Start();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (WindowState != FormWindowState.Minimized) Resumed("activate");
        }

        /// <summary>
        /// Runs on activation and on leaving the minimized state. A deferred update check runs
        /// first, then a list read limited to one per 30 s.
        /// </summary>
        private void Resumed(string why)
        {
            // A patch that came while the window was minimized is noticed here rather than waiting out the
            // poll, and a check that could not be asked then is asked now that it can be answered.
            if (checkWhenRestored) { checkWhenRestored = false; CheckUpdate(); }
            ReadList(why, TimeSpan.FromSeconds(30));
        }

        // One read at a time and no faster than this again: focus churn must not become request churn.
        private void ReadList(string why, TimeSpan minGap)
        {
            var v = vault;
            if (v == null || listBusy || booting || DateTime.UtcNow - lastListAttempt < minGap) return;
            listBusy = true;
            lastListAttempt = DateTime.UtcNow;
            Log.Write("list read (" + why + ")");
            Task.Run(() =>
            {
                // When the list refresh returns false, no code is synced and no update check
                // follows.
                if (!v.RefreshManifest(required: false)) return false;
                // Fetch the code the new list names, so a reload finds it here.
                v.SyncCode(null);
                return true;
            }).ContinueWith(t =>
            {
                listBusy = false;
                if (t.Status == TaskStatus.RanToCompletion && t.Result && !IsDisposed) CheckUpdate();
            }, uiScheduler);
        }

        // The patch is downloaded before this runs, so nothing here waits on the network: the release the page
        // holds is compared with the release the manifest names, and only a real difference is acted on.
        private async void CheckUpdate()
        {
            var v = vault;
            var web = controller?.CoreWebView2;
            var from = servedRelease;
            // servedRelease stays null until the first page has been served, so no check happens
            // before then.
            if (v == null || web == null || !shown || from == null) return;
            var release = v.Release;
            // Nothing is done only when both the release and the code print match what was served.
            if (release == from && v.CodePrint() == servedCode) return;
            if (WindowState == FormWindowState.Minimized) { checkWhenRestored = true; return; }

            // The page may take care of the update itself: ask it.
            string aware;
            // The script result comes back as JSON text, so the page's flag arrives as "true" or
            // "false". Any error abandons this check.
            try { aware = await web.ExecuteScriptAsync("!!window.__ygShellAware"); } catch (Exception) { return; }
            if (IsDisposed || controller == null || servedRelease != from) return;    // the page moved on while it was asked
            if (aware == "true") { Log.Write("update " + from + " -> " + release + ": left to the page (#347)"); return; }   // the page owns the update
            // Checked again because the window may have been minimized during the script call.
            if (WindowState == FormWindowState.Minimized) { checkWhenRestored = true; return; }
            if (inWorld)
            {
                if (!updateBar.Visible) Log.Write("update " + from + " -> " + release + ": bar");
                ShowUpdateBar(true);
            }
            else
            {
                Log.Write("update " + from + " -> " + release + ": reload");
                // Navigating to the game page with update parameters. NavigationStarting then
                // hides the bar, and the new page sets the served release again.
                controller.CoreWebView2.Navigate("https://play.melririx.com/?gateway=wss://play.melririx.com&client-update=" +
                    Uri.EscapeDataString(release) + "&cu-from=" + Uri.EscapeDataString(from) + "&cu-why=shell");
            }
        }

        /// <summary>
        /// Does nothing when unchanged. Otherwise it refits the WebView to the new free area.
        /// </summary>
        private void ShowUpdateBar(bool on)
        {
            if (updateBar.Visible == on) return;
            updateBar.Visible = on;
            if (on) updateBar.BringToFront();
            FitWebView();
        }

        /// <summary>
        /// Hides the bar and starts UpdateTap in the page without awaiting its result.
        /// </summary>
        private void TapUpdate()
        {
            ShowUpdateBar(false);
            Log.Write("update bar tapped");
            try { controller?.CoreWebView2.ExecuteScriptAsync(UpdateTap); } catch (Exception) { }
        }

        /// <summary>
        /// About, data and blob documents count as game pages. On the origin, only "/" and
        /// "/index.html" count, with the query ignored. So "/?gateway=…" stays and "/news" is
        /// opened outside.
        /// </summary>
        private bool IsGamePage(string uri)
        {
            Uri parsed;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed)) return false;
            if (parsed.Scheme == "about" || parsed.Scheme == "data" || parsed.Scheme == "blob") return true;
            return SameOrigin(parsed) && (parsed.AbsolutePath == "/" || parsed.AbsolutePath == "/index.html");
        }

        /// <summary>
        /// Only http, https and mailto addresses are opened, through the shell. Launch errors are
        /// swallowed.
        /// </summary>
        private static void OpenExternal(string uri)
        {
            Uri parsed;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed)) return;
            if (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeMailto) return;
            try { Process.Start(new ProcessStartInfo(parsed.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Handles key-downs only. SystemKeyDown is the kind reported while Alt is held, which is
        /// why it stands for Alt here.
        /// </summary>
        private void OnKey(object sender, CoreWebView2AcceleratorKeyPressedEventArgs e)
        {
            if (e.KeyEventKind != CoreWebView2KeyEventKind.KeyDown && e.KeyEventKind != CoreWebView2KeyEventKind.SystemKeyDown)
                return;
            Keys key = (Keys)e.VirtualKey;
            bool alt = e.KeyEventKind == CoreWebView2KeyEventKind.SystemKeyDown;
            bool control = (Control.ModifierKeys & Keys.Control) != 0;
            if (key == Keys.F11 || (alt && key == Keys.Return))
            {
                // A page fullscreen (a video, say) owns the window: F11 then means "leave" for it,
                // and the window follows the page out only if it was fullscreen already.
                if (controller.CoreWebView2.ContainsFullScreenElement)
                {
                    // When the window is already fullscreen, it is marked as page-owned, so
                    // OnPageFullscreen takes it out when the page's exit event arrives.
                    fullscreenByPage = fullscreen;
                    controller.CoreWebView2.ExecuteScriptAsync("document.exitFullscreen()");
                    return;
                }
                SetFullscreen(!fullscreen);
            }
            else if (key == Keys.F5) { e.Handled = true; controller.CoreWebView2.Reload(); }
            else if (key == Keys.F12 || (control && (Control.ModifierKeys & Keys.Shift) != 0 && (key == Keys.I || key == Keys.J || key == Keys.C))) e.Handled = true;
        }

        // A page fullscreen (a video becomes the Fullscreen API target) must own the whole screen.
        private void OnPageFullscreen(bool on)
        {
            // The flag is set after SetFullscreen, because SetFullscreen clears it.
            if (on && !fullscreen) { SetFullscreen(true); fullscreenByPage = true; }
            else if (!on && fullscreenByPage) SetFullscreen(false);
        }

        /// <summary>
        /// Toggles between a borderless window covering the current screen and the remembered
        /// bounds and state. It clears the page-owned flag on every change and refits the WebView.
        /// </summary>
        private void SetFullscreen(bool on)
        {
            if (on == fullscreen) return;
            fullscreen = on;
            fullscreenByPage = false;
            SuspendLayout();
            if (on)
            {
                // RestoreBounds, not Bounds: from a maximized window the latter would restore a screen-sized window.
                restoreState = WindowState;
                restoreBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                // The full bounds of the screen the window is on, taskbar area included.
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                // Bounds are restored before the state, so a maximized window keeps these as its
                // restore bounds.
                Bounds = restoreBounds;
                WindowState = restoreState;
            }
            ResumeLayout();
            FitWebView();
        }

        /// <summary>
        /// When the browser process exits, the controller is dropped, the splash comes back, the
        /// browser is restarted and the page is navigated again if a vault exists. A renderer crash
        /// or hang only reloads the page. Other kinds are ignored.
        /// </summary>
        private async void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                controller?.Close();
                controller = null;
                environment = null;
                // Cleared so that the next NavigationCompleted hides the splash again through
                // ShowGame.
                shown = false;
                splash.Visible = true;
                if (!IsDisposed && await TryStartWebView() && vault != null) Navigate();
            }
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                     e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                controller?.CoreWebView2.Reload();
            }
        }

        /// <summary>
        /// Defaults to a centred size, maximized and fullscreen. A 1920x1040 working area gives
        /// 1366x800 at (277,120), and a 1280x680 one gives 1152x612. A valid saved placement
        /// overrides these defaults.
        /// </summary>
        private void RestorePlacement()
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            // At most 90% of the working area so a window on a low-res display can still be dragged fully on-screen.
            var size = new Size(Math.Min(1366, area.Width * 9 / 10), Math.Min(800, area.Height * 9 / 10));
            Bounds = new Rectangle(area.Left + (area.Width - size.Width) / 2, area.Top + (area.Height - size.Height) / 2, size.Width, size.Height);
            WindowState = FormWindowState.Maximized;
            startFullscreen = true;
            try
            {
                // x,y,w,h,maximized,fullscreen; the last is absent in placements written by older builds.
                int[] p = File.ReadAllText(PlacementFile).Split(',').Select(int.Parse).ToArray();
                var saved = new Rectangle(p[0], p[1], p[2], p[3]);
                // Used only with at least five fields, at least the minimum size, and overlap with
                // some screen's working area.
                if (p.Length >= 5 && saved.Width >= MinimumSize.Width && saved.Height >= MinimumSize.Height &&
                    Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(saved)))
                {
                    Bounds = saved;
                    WindowState = p[4] == 1 ? FormWindowState.Maximized : FormWindowState.Normal;
                    // A five-field placement restores into fullscreen.
                    startFullscreen = p.Length < 6 || p[5] == 1;
                }
            }
            catch { }
        }

        /// <summary>
        /// Cancels the pack download, then saves the placement, for example "100,50,1366,800,1,0".
        /// Write errors are ignored.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            closing.Cancel();
            try
            {
                // A fullscreen window saves the placement it returns to, plus the fullscreen flag (unless the page caused it).
                var rect = fullscreen ? restoreBounds : WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                var maximized = fullscreen ? restoreState == FormWindowState.Maximized : WindowState == FormWindowState.Maximized;
                Directory.CreateDirectory(Installer.DataDir);
                File.WriteAllText(PlacementFile, rect.X + "," + rect.Y + "," + rect.Width + "," + rect.Height + "," +
                    (maximized ? 1 : 0) + "," + ((fullscreen && !fullscreenByPage) ? 1 : 0));
            }
            catch { }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Stops both timers, closes the controller and disposes the vault along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                manifestPoll?.Dispose();
                foregroundPoll?.Dispose();
                controller?.Close();
                vault?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
