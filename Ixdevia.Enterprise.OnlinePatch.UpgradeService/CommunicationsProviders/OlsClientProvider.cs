/*
 * Wraps each call to the online upgrade web service so that callers get a success flag instead of
 * exceptions. Every call builds a fresh client for an https address made from the configured
 * domain and signs in with the serial number and challenge code. It then runs the caller's
 * delegate and closes the client. Any failure is logged by exception type, and the caller gets a
 * default value and false. The action overload adapts a void call to the generic form.
 */
using System;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.AvailablePatchDetailsContract;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchUpgradeConfigurationContract;
using ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.UpgradeStatusContract;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService.CommunicationsProviders
{
    public class OlsClientProvider : IOlsClientProvider
    {
        private static readonly Log.OnlinePatchTrace Log = 
            new Log.OnlinePatchTrace("UpgradeService.ServerCommunicator", "ServerCommunicator");

        private const string UpgradeServiceClientEndpointName = "OnlineUpgradeService";
        /// <summary>
        /// {0} takes the configured domain, so domain D gives the host update.D.
        /// </summary>
        private const string UpgradeServiceClientEndpointAddress = "https://update.{0}/Service/OnlineUpgradeService.svc/OnlineUpgradeService.svc";

        private readonly IOlpSystemSettings _olpSystemSettings;
        

        public OlsClientProvider(IOlpSystemSettings olpSystemSettings)
        {
            if (olpSystemSettings == null)
                throw new ArgumentNullException("OlpSystemSettings");
            _olpSystemSettings = olpSystemSettings;
            
        }

        /// <summary>
        /// Returns true with func's value only when client creation, func and Close all succeed;
        /// otherwise result is defaultValue and the return is false.
        /// </summary>
        public bool TryPerformApiCall<T>(string operationName, Func<IOnlineUpgradeService, T> func, T defaultValue, out T result)
        {

            OnlineUpgradeServiceClient client = null;

            // Built before the try so the endpoint-not-found handler can log the exact address
            // tried.
            var endPointAddress = string.Format(UpgradeServiceClientEndpointAddress, _olpSystemSettings.GeneralIxdeviaDomain);

            using (var scope = Log.DebugScoped("Server->OLS: {0}", operationName))
            {
                try
                {
                    client = new OnlineUpgradeServiceClient(UpgradeServiceClientEndpointName,
                        new System.ServiceModel.EndpointAddress(endPointAddress));

                    client.ClientCredentials.UserName.UserName = _olpSystemSettings.SerialNumber;
                    client.ClientCredentials.UserName.Password = _olpSystemSettings.ChallengeCode;

                    result = func(client);

                    client.Close();
                    // Clearing the reference after a successful Close stops the finally block from
                    // aborting it; after any failure the client is still set and gets aborted.
                    client = null;
                    scope.Result = "OK";
                    return true;
                }
                catch (System.ServiceModel.FaultException<ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.OnlineUpgradeServiceFault.OnlineUpgradeServiceFault> fe)
                {
                    Log.Error("Failed to call {0} on Ixdevia server. Code: {1}, Message: \"{2}\", Details: {3}",
                        operationName, fe.Detail.FaultCode, fe.Detail.FaultMessage, fe.Message);
                }
                catch (TimeoutException te)
                {
                    Log.Error("Failed to call {0} on Ixdevia server: {1}", operationName, te.Message);
                }
                catch (System.ServiceModel.EndpointNotFoundException fe)
                {
                    Log.Error("Failed to call {0} on Ixdevia server: {1} (endpoint {2})", operationName, fe.Message, endPointAddress);
                }
                catch (System.ServiceModel.Security.MessageSecurityException se)
                {
                    Log.Error("Invalid serial number or challenge code when calling {0}: {1}", operationName, se.Message);
                    // Logs each nested inner exception message in turn, outermost first, since the
                    // outer message alone may not show the cause.
                    for (var e = se.InnerException; e != null; e = e.InnerException)
                    {
                        Log.Error("Inner exception: {0}", e.Message);
                    }
                }
                catch (System.ServiceModel.CommunicationException ce)
                {
                    // FaultException, EndpointNotFoundException and MessageSecurityException all
                    // derive from CommunicationException, so this handler must stay below them or
                    // their specific logging is lost.
                    Log.Error("Failed to call {0} on Ixdevia server: {1}",operationName, ce.Message);
                }
                catch (Exception ae)
                {
                    Log.Error("Failed to call {0} on Ixdevia server: {1}",operationName, ae.Message);
                }
                finally
                {
                    if (client != null)
                        client.Abort();
                }

                // Reached only after one of the catch blocks has run.
                result = defaultValue;
                scope.Result = "Exception thrown!";
                return false;
            }
        }

        public bool TryPerformApiCall(string operationName, Action<IOnlineUpgradeService> func)
        {
            int _;
            // The dummy 0 result and default are discarded; only the success flag is returned.
            return TryPerformApiCall(operationName, (IOnlineUpgradeService x) =>
            {
                func(x);
                return 0;

            }, 0, out _);
        }
    }
}
