/*
 * Reports the state of a locally installed agent, mostly by querying AgentInterop, and can ask the
 * agent to call in. Each property makes a fresh interop call, so nothing is cached between reads.
 * Status packs the interop status, the ADP check, an ESN prefix test and the age of the last call
 * into one five-byte array.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Com.Absolute.Common.Agent.Remoting
{
    public class Agent : MarshalByRefObject, IAgent
    {
        private const string AdpPath64 = "C:\\Program Files\\Absolute Software\\Absolute Reminder\\AbsoluteReminder.exe";
        private const string AdpPath32 = "C:\\Program Files (x86)\\Absolute Software\\Absolute Reminder\\AbsoluteReminder.exe";

        private const string AbsHpKey = "Software\\Absolute Software\\HP Theft Recovery";
        private const string AbsAdp = "ADP";
        private const string LojackPrefix = "105DMW";

        public bool IsInstalled => AgentInterop.CheckStatus() != AgentInterop.AgentStatus.NotInstalled;

        public bool IsRunning => AgentInterop.CheckStatus() == AgentInterop.AgentStatus.Running;

        public string Esn => AgentInterop.GetEsn();

        public string LastCallTime => AgentInterop.GetLastCallTime();

        /// <summary>
        /// Layout: byte 0 holds the status enum value, byte 1 the ADP flag, byte 2 the prefix flag,
        /// and bytes 3 and 4 the age in days, low byte first, so an age of 300 gives 44 then 1.
        /// </summary>
        public byte[] Status
        {
            get
            {
                AgentInterop.AgentStatus status = AgentInterop.CheckStatus();
                bool isAdp = IsAdp();

                // 1. Last call message age (num days since last call, or 0 if not started)
                int age = 0;
                // 2. isLojack
                bool isLojack = false;

                // The prefix flag and the age stay false and 0 unless the agent reports Running.
                if (IsRunning)
                {
                    string esn = Esn;

                    if (!string.IsNullOrEmpty(esn))
                    {
                        // Compares the first six characters ordinally against the prefix.
                        if (esn.Substring(startIndex: 0, length: LojackPrefix.Length).Equals(LojackPrefix))
                        {
                            isLojack = true;
                        }
                    }

                    string lastTime = LastCallTime;

                    if (!string.IsNullOrEmpty(lastTime))
                    {
                        try
                        {
                            DateTime lastCall = DateTime.Parse(lastTime);
                            // Days truncates, so 1 day 23 hours counts as 1. A last call in the
                            // future gives a negative span, which is clamped to 0, and an
                            // unparsable time leaves age at 0 through the empty catch.
                            TimeSpan ts = DateTime.Now - lastCall;

                            age = ts.Days;
                            if (age < 0)
                            {
                                age = 0;
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore
                        }
                    }
                }

                byte[] stat = new byte[5];
                stat[0] = (byte)status;
                stat[1] = isAdp ? (byte)1 : (byte)0;
                stat[2] = isLojack ? (byte)1 : (byte)0;
                // Little endian
                stat[3] = (byte)(age % 256);
                stat[4] = (byte)(age / 256);
                return stat;
            }
        }

        public bool ForceCall()
        {
            return AgentInterop.ForceCall();
        }

        public bool IsAdp()
        {
            bool adp = File.Exists(AdpPath64);
            if (!adp)
            {
                adp = File.Exists(AdpPath32);
            }

            if (adp)
            {
                return true;
            }

            // With neither file present, the ADP value under HKLM decides: a missing key or value
            // means not ADP, and only the integer 1 means ADP.
            RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(AbsHpKey);
            if (baseKey == null)
            {
                return false;
            }

            object val = baseKey.GetValue(AbsAdp);
            baseKey.Dispose();
            if (val == null)
            {
                return false;
            }

            return (int)val == 1;
        }
    }
}
