using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService.CommunicationsProviders
{
  /// <summary>
  ///   Implements functions for making remote procedure calls to other UpgraderCore instances.
  /// </summary>
  public class PeerClientProvider : IPeerClientProvider
  {
    private static readonly OnlinePatchTrace Log = 
      new OnlinePatchTrace("UpgradeService.PeerClientProvider", "PCProvider");

    private readonly Binding _netTcpBinding;


    /// <summary>
    ///   Creates a new instance of PeerClientProvider.
    /// </summary>
    public PeerClientProvider()
    {
      _netTcpBinding = new NetTcpBinding("netTcpBinding");
    }



    /// <summary>
    ///   Runs an arbitrary method on a UpgraderCore instance.
    /// </summary>
    /// <param name="operationName">The name of the operation being invoked. This is for logging only.</param>
    /// <param name="address">The address of the upgrade service to connect to.</param>
    /// <param name="func">A function that invokes the procedure on the upgrade service.</param>
    public void PerformApiCall(string operationName, string address, Action<IUpgradeServiceForService> func)
    {
      PerformApiCall(operationName, address,
                     upgradeService =>
                     {
                       func.Invoke(upgradeService);
                       // The dummy 0 lets the void overload reuse the error handling of the
                       // generic one.
                       return 0;
                     }, 0);
    }


    /// <summary>
    ///   Runs an arbitrary method on a UpgraderCore instance.
    /// </summary>
    /// <param name="operationName">The name of the operation being invoked. This is for logging only.</param>
    /// <param name="address">The address of the upgrade service to connect to.</param>
    /// <param name="func">A function that invokes the procedure on the upgrade service and optionally returns a value.</param>
    /// <param name="defaultValue">
    ///   If an error occurs, returns the <i>defaultValue</i> instead of calling <i>func</i>.
    /// </param>
    /// <typeparam name="T">Type of the return value from func</typeparam>
    /// <returns>
    ///   The return value of <i>func</i>, or <i>defaultValue</i> if an unexpected exception was thrown during the
    ///   remote procedure call.
    /// </returns>
    public T PerformApiCall<T>(string operationName, string address, Func<IUpgradeServiceForService, T> func,
                               T defaultValue)
    {
      PeerClient client = null;
      try {
        client = new PeerClient(_netTcpBinding, new EndpointAddress(address));
        
        T result = func.Invoke(client);
      
        // Close only after success; setting the client to null stops the finally block from
        // aborting a closed channel.
        client.Close();
        client = null;

        return result;
      } catch (Exception ex) {
        // Any failure, including one thrown by func, is logged by message and turned into
        // defaultValue.
        Log.Error("Failed to {0} on {1}: {2}", operationName, address, ex.Message);
      } finally {
        if (client != null)
          client.Abort();
      }

      return defaultValue;
    }
  }
}
