/*
 * Sets Agent's state through the AGENT_STATUS, AGENT_ESN and AGENT_LAST_CALL environment variables
 * and checks the results. It covers the installed and running flags, the five-byte Status layout,
 * ForceCall, the registry-backed ADP flag and access over IPC remoting from a second AppDomain.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting;
using Microsoft.Win32;
using Xunit;

namespace Com.Absolute.Common.Agent.Remoting.Tests
{
    public class AgentTests
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with all three
        /// variables removed.
        /// </summary>
        public AgentTests()
        {
            SetAgent(null, null, null);
        }

        private static void SetAgent(string status, string esn, string lastCall)
        {
            // Passing null deletes the variable.
            Environment.SetEnvironmentVariable("AGENT_STATUS", status);
            Environment.SetEnvironmentVariable("AGENT_ESN", esn);
            Environment.SetEnvironmentVariable("AGENT_LAST_CALL", lastCall);
        }

        [Fact]
        public void IsInstalledAndIsRunningFollowTheAgentState()
        {
            // The same instance is reused after each SetAgent call, so the test expects the state
            // to be read on each access, not cached.
            IAgent agent = new Agent();
            Assert.False(agent.IsInstalled);
            Assert.False(agent.IsRunning);

            SetAgent("1", null, null);
            Assert.True(agent.IsInstalled);
            Assert.False(agent.IsRunning);

            SetAgent("2", null, null);
            Assert.True(agent.IsInstalled);
            Assert.True(agent.IsRunning);
        }

        [Fact]
        public void EsnAndLastCallTimeAreTheAgentOnes()
        {
            SetAgent("2", "ABC123", "2026-12-10 08:00:00");
            IAgent agent = new Agent();

            Assert.Equal("ABC123", agent.Esn);
            Assert.Equal("2026-12-10 08:00:00", agent.LastCallTime);
        }

        [Fact]
        public void StatusPacksStateAdpPrefixAndAge()
        {
            IAgent agent = new Agent();
            // Three hundred days pushes the age above 255, so both age bytes are exercised.
            string longAgo = DateTime.Now.AddDays(-300).ToString(TimeFormat);

            SetAgent("2", "105DMW0001", longAgo);
            // The bytes are state, ADP, ESN prefix flag, then the age in days with the low byte
            // first. Since 300 = 1 * 256 + 44, the age bytes are 44 then 1.
            Assert.Equal(new byte[] { 2, 0, 1, 44, 1 }, agent.Status);

            SetAgent("2", "ABCDEF0001", longAgo);
            Assert.Equal(0, agent.Status[2]);

            SetAgent("1", "105DMW0001", longAgo);
            // When the agent is not running, the prefix and age bytes stay zero.
            Assert.Equal(new byte[] { 1, 0, 0, 0, 0 }, agent.Status);

            SetAgent("2", "105DMW0001", "not a date");
            // An unparseable last-call time leaves the age at zero.
            Assert.Equal(new byte[] { 2, 0, 1, 0, 0 }, agent.Status);
        }

        [Fact]
        public void ForceCallCallsOnlyWhenRunning()
        {
            IAgent agent = new Agent();

            SetAgent("1", null, "2026-12-10 08:00:00");
            // When the agent is not running, ForceCall returns false and the stored last-call time
            // is unchanged.
            Assert.False(agent.ForceCall());
            Assert.Equal("2026-12-10 08:00:00", agent.LastCallTime);

            SetAgent("2", null, "2026-12-10 08:00:00");
            Assert.True(agent.ForceCall());
            TimeSpan sinceCall = DateTime.Now - DateTime.Parse(agent.LastCallTime);
            Assert.InRange(sinceCall.TotalSeconds, 0, 60);
        }

        [Fact]
        public void IsAdpReadsTheRegistryValue()
        {
            IAgent agent = new Agent();
            // The key path is read from Agent's private static AbsHpKey field, so the test uses
            // whatever path Agent uses.
            FieldInfo adpKey = typeof(Agent).GetField("AbsHpKey", BindingFlags.NonPublic | BindingFlags.Static);
            RegistryKey key = Registry.LocalMachine.CreateSubKey((string)adpKey.GetValue(null));
            try
            {
                Assert.False(agent.IsAdp());

                key.SetValue("ADP", 1);
                Assert.True(agent.IsAdp());
                // Status byte 1 carries the same ADP flag.
                Assert.Equal(1, agent.Status[1]);
            }
            finally
            {
                // The value is removed even if an assertion fails; false suppresses the error when
                // the value was never set.
                key.DeleteValue("ADP", false);
            }
        }

        [Fact]
        public void ClientReachesTheAgentServedOverIpc()
        {
            // A last call of now makes both age bytes zero.
            SetAgent("2", "105DMW0001", DateTime.Now.ToString(TimeFormat));
            AgentRemoting.RegisterServerChannel();
            AppDomain client = AppDomain.CreateDomain("client", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // QueryAgent runs inside the client domain and cannot return values, so it reports
                // its results through the domain's data slots.
                client.DoCallBack(QueryAgent);

                Assert.True((bool)client.GetData("proxy"));
                Assert.Equal(new byte[] { 2, 0, 1, 0, 0 }, (byte[])client.GetData("status"));
                Assert.True((bool)client.GetData("forced"));
            }
            finally
            {
                // The client domain is unloaded before the server channel is unregistered.
                AppDomain.Unload(client);
                AgentRemoting.UnregisterServerChannel();
            }
        }

        private static void QueryAgent()
        {
            AgentRemoting.RegisterClientChannel();
            IAgent agent = new Agent();
            AppDomain.CurrentDomain.SetData("proxy", RemotingServices.IsTransparentProxy(agent));
            AppDomain.CurrentDomain.SetData("status", agent.Status);
            AppDomain.CurrentDomain.SetData("forced", agent.ForceCall());
            AgentRemoting.UnregisterClientChannel();
        }
    }
}
