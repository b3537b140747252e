/*
 * Wires Agent into .NET Remoting over a named IPC channel. The server registers a channel limited
 * to the local Administrators group and publishes Agent in SingleCall mode, so each remote call
 * runs on a new Agent. The client registers an unnamed channel and maps the Agent type to the
 * server URL, so creating an Agent afterward yields a proxy. The static fields keep each channel
 * so that the matching Unregister method can remove it.
 */
using System.Collections;
using System.Globalization;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;

namespace Com.Absolute.Common.Agent.Remoting
{
    public static class AgentRemoting
    {
        private static IChannel serverChannel;
        private static IChannel clientChannel;

        /// <summary>
        /// Called by the agent to expose the IPC channel object it uses
        /// </summary>
        public static void RegisterServerChannel()
        {
            // Clears any earlier server channel first, since registering a second channel under
            // the same name throws.
            UnregisterServerChannel();

            // Dynamically obtain Administrators group
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            NTAccount account = sid.Translate(typeof (NTAccount)) as NTAccount;

            Hashtable properties = new Hashtable
            {
                ["name"] = "ipc",
                ["portName"] = Constants.PortName,
                ["authorizedGroup"] = account.Value
            };

            serverChannel = new IpcChannel(properties, null, null);
            ChannelServices.RegisterChannel(serverChannel, false);

            // Expose the agent object
            RemotingConfiguration.RegisterWellKnownServiceType(type: typeof(Agent), objectUri: Constants.ObjectUri, mode: WellKnownObjectMode.SingleCall);
        }

        public static void UnregisterServerChannel()
        {
            if (serverChannel == null)
            {
                return;
            }

            ChannelServices.UnregisterChannel(serverChannel);
            serverChannel = null;
        }

        public static void RegisterClientChannel()
        {
            clientChannel = new IpcChannel();
            ChannelServices.RegisterChannel(clientChannel, false);

            RemotingConfiguration.RegisterWellKnownClientType(typeof(Agent), string.Format(CultureInfo.InvariantCulture, "ipc://{0}/{1}", Constants.PortName, Constants.ObjectUri));
        }

        public static void UnregisterClientChannel()
        {
            if (clientChannel == null)
            {
                return;
            }

            ChannelServices.UnregisterChannel(clientChannel);
            clientChannel = null;
        }
    }
}
