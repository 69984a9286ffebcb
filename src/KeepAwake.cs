/*
 * Turns off Windows' execution-speed power throttling for processes. One overload opens a process
 * by id and sets its throttling state. The other overload does that for each process the WebView2
 * environment lists at the moment of the call. Failures in either overload are only written to the
 * log, so callers get no exception from them.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace MelriRix
{
    /// <summary>Keeps processes out of Windows' background power throttling (EcoQoS), so a minimized game keeps its speed.</summary>
    internal static class KeepAwake
    {
        /// <summary>
        /// The PROCESS_INFORMATION_CLASS value that selects power throttling, passed as
        /// SetProcessInformation's infoClass.
        /// </summary>
        private const int ProcessPowerThrottling = 4;
        /// <summary>
        /// The execution-speed flag, the one throttling policy this code takes charge of.
        /// </summary>
        private const uint ExecutionSpeed = 1;
        /// <summary>
        /// The PROCESS_SET_INFORMATION access right, the least OpenProcess needs for
        /// SetProcessInformation.
        /// </summary>
        private const uint SetInformation = 0x0200;

        /// <summary>
        /// Mirrors PROCESS_POWER_THROTTLING_STATE: three 32-bit fields in this order, so
        /// Marshal.SizeOf gives 12.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PowerThrottlingState
        {
            public uint Version;
            /// <summary>
            /// ControlMask names the policies this call decides; StateMask then says which of those
            /// are on, so a bit set here with 0 below means throttling off.
            /// </summary>
            public uint ControlMask;
            public uint StateMask;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessInformation(IntPtr process, int infoClass, ref PowerThrottlingState info, int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        public static void Apply(int pid)
        {
            try
            {
                IntPtr process = OpenProcess(SetInformation, false, pid);
                // GetLastWin32Error is read right after the failing call, which SetLastError =
                // true makes possible.
                if (process == IntPtr.Zero) throw new InvalidOperationException("OpenProcess error " + Marshal.GetLastWin32Error());
                try
                {
                    // Throttling controlled and off: the process always runs at full speed.
                    var state = new PowerThrottlingState { Version = 1, ControlMask = ExecutionSpeed, StateMask = 0 };
                    if (!SetProcessInformation(process, ProcessPowerThrottling, ref state, Marshal.SizeOf(state)))
                        throw new InvalidOperationException("SetProcessInformation error " + Marshal.GetLastWin32Error());
                }
                finally { CloseHandle(process); }
            }
            catch (Exception e) { Log.Write("keep awake " + pid + ": " + e.GetType().Name + " " + e.Message); }
        }

        public static void Apply(CoreWebView2Environment environment)
        {
            try
            {
                // Only processes running now are covered; a browser process started later needs
                // another call.
                foreach (CoreWebView2ProcessInfo info in environment.GetProcessInfos()) Apply(info.ProcessId);
            }
            catch (Exception e) { Log.Write("keep awake: " + e.GetType().Name + " " + e.Message); }
        }
    }
}
