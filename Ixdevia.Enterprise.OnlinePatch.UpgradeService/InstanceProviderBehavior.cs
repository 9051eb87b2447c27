/*
 * Lets a WCF host create its service objects through a supplied factory instead of a parameterless
 * constructor. AddToAllContracts attaches this one object to the contract of each endpoint on the
 * host. When the host opens, WCF calls ApplyDispatchBehavior, which makes this object the dispatch
 * runtime's instance provider. From then on WCF calls GetInstance for each service object it needs
 * and ReleaseInstance when it is finished with one.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    /// <summary>
    /// Contract behaviour that has WCF build each service instance with the given factory, so a
    /// service can take constructor dependencies.
    /// </summary>
    public class InstanceProviderBehavior<T> : IContractBehavior, IInstanceProvider
    {
        private readonly Func<T> _factory;

        public InstanceProviderBehavior(Func<T> factory)
        {
            if (factory == null)
                throw new ArgumentNullException("factory");

            _factory = factory;
        }

        /// <summary>
        /// Adds this behaviour to every contract the host's endpoints expose; call before Open.
        /// </summary>
        public void AddToAllContracts(ServiceHost serviceHost)
        {
            foreach (var endpoint in serviceHost.Description.Endpoints)
            {
                // The Contains check means a repeated call, or endpoints that share one contract,
                // skip any contract that already holds this instance.
                if (!endpoint.Contract.Behaviors.Contains(this))
                {
                    endpoint.Contract.Behaviors.Add(this);
                }
            }
        }

        public object GetInstance(InstanceContext instanceContext)
        {
            // Both overloads return whatever the factory gives; neither looks at the instance
            // context or the message.
            return _factory();
        }

        public object GetInstance(InstanceContext instanceContext, Message message)
        {
            return _factory();
        }

        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {
            // Only instances that implement IDisposable are disposed; any other instance is simply
            // dropped.
            var disposable = instance as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }

        public void ApplyDispatchBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, DispatchRuntime dispatchRuntime)
        {
            dispatchRuntime.InstanceProvider = this;
        }

        public void AddBindingParameters(ContractDescription contractDescription, ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint)
        {
        }
    }
}
