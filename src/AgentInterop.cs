/*
 * Binds the native "agent" library through P/Invoke and wraps its exports. The status comes back
 * as an int and is cast to AgentStatus. The ESN and last-call time come back as pointers to ANSI
 * strings, which are copied into managed strings.
 */
using System;
using System.Runtime.InteropServices;

namespace Com.Absolute.Common.Agent.Remoting
{
    internal static class AgentInterop
    {
        private const string AgentLibrary = "agent";

        public enum AgentStatus
        {
            NotInstalled = 0,
            NotRunning = 1,
            Running = 2
        }

        public static AgentStatus CheckStatus()
        {
            try
            {
                return (AgentStatus)NativeCheckStatus();
            }
            catch (DllNotFoundException)
            {
                // Only a missing library maps to NotInstalled; other failures, such as a missing
                // entry point, still propagate.
                return AgentStatus.NotInstalled;
            }
        }

        public static string GetEsn()
        {
            // Marshal.PtrToStringAnsi returns null for a null pointer.
            return Marshal.PtrToStringAnsi(NativeGetEsn());
        }

        public static string GetLastCallTime()
        {
            return Marshal.PtrToStringAnsi(NativeGetLastCallTime());
        }

        /// <summary>
        /// By default the bool return is marshaled as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(AgentLibrary)]
        public static extern bool ForceCall();

        [DllImport(AgentLibrary, EntryPoint = "CheckStatus")]
        private static extern int NativeCheckStatus();

        [DllImport(AgentLibrary, EntryPoint = "GetEsn")]
        private static extern IntPtr NativeGetEsn();

        [DllImport(AgentLibrary, EntryPoint = "GetLastCallTime")]
        private static extern IntPtr NativeGetLastCallTime();
    }
}
