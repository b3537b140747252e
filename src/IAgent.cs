/*
 * The contract served over the remoting channel, which Agent implements to report status and
 * trigger a call.
 */
namespace Com.Absolute.Common.Agent.Remoting
{
    public interface IAgent
    {
        bool IsInstalled { get; }

        bool IsRunning { get; }

        string Esn { get; }

        string LastCallTime { get; }

        bool ForceCall();

        bool IsAdp();

        byte[] Status { get; }
    }
}
