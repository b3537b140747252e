/*
 * Runs either side of the agent's remoting link. With "serve" it registers the server channel,
 * waits for Enter and unregisters. Otherwise it registers the client channel, queries a new Agent
 * and prints each value.
 */
using System;
using Com.Absolute.Common.Agent.Remoting;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : string.Empty;

            if (command == "serve")
            {
                AgentRemoting.RegisterServerChannel();
                Console.WriteLine("Serving the agent; press Enter to stop.");
                Console.ReadLine();
                AgentRemoting.UnregisterServerChannel();
                return;
            }

            // The client channel is registered before Agent is constructed; the IPC test expects
            // an Agent built this way to be a transparent proxy.
            AgentRemoting.RegisterClientChannel();
            IAgent agent = new Agent();

            // ForceCall runs before the reads below, so the LastCallTime printed afterwards
            // follows the forced call.
            if (command == "force")
            {
                Console.WriteLine("ForceCall: " + agent.ForceCall());
            }

            Console.WriteLine("IsInstalled: " + agent.IsInstalled);
            Console.WriteLine("IsRunning: " + agent.IsRunning);
            Console.WriteLine("Esn: " + agent.Esn);
            Console.WriteLine("LastCallTime: " + agent.LastCallTime);
            // Status is a byte array, so Join prints each byte as a decimal number, for example "2
            // 0 1 44 1".
            Console.WriteLine("Status: " + string.Join(" ", agent.Status));
            Console.WriteLine("IsAdp: " + agent.IsAdp());
            AgentRemoting.UnregisterClientChannel();
        }
    }
}
