/*
 * Names that the server and client both use to build the remoting endpoint.
 */
namespace Com.Absolute.Common.Agent.Remoting
{
    public static class Constants
    {
        public const string PortName = "CtAgentChannel";
        public const string ObjectUri = "CtAgentService";
    }
}
