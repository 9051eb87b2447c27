/*
 * Gives the local machine's name and IP address, the client address, and resolves a host name to
 * an IP address.
 */
namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
    public interface IOlpEnvironment
    {
        string LocalMachineName { get; }
        string LocalMachineIpAddress { get; }
        string ResolveIpForHostname(string machineName);

        string ClientAddress { get; }

    }
}
