/*
 * Wraps a WCF ServiceHost so callers can close it and read its communication state through
 * IServiceHostController, passing both straight to the host.
 */
using System;
using System.ServiceModel;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    public class ServiceHostController : IServiceHostController
    {
        private readonly ServiceHost _host;

        public ServiceHostController(ServiceHost host)
        {
            if (host == null)
            {
                throw new ArgumentNullException("host");
            }

            _host = host;
        }

        public void Close()
        {
            _host.Close();
        }

        public CommunicationState State
        {
            get { return _host.State; }
        }
    }
}
