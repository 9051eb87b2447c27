/*
 * Wraps a ServiceController for the Windows service named in the constructor behind IService, with
 * each member passing straight through to the controller.
 */
using System;
using System.ServiceProcess;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
    public class OlpService : IService
    {
        readonly ServiceController _controller;

        /// <summary>
        /// ServiceController caches the status, so this value stays stale until Refresh is called.
        /// </summary>
        public ServiceControllerStatus Status { get { return _controller.Status; } }


        public OlpService(string name)
        {
            _controller = new ServiceController(name);
        }

        public void Start()
        {
            _controller.Start();
        }

        public void Stop()
        {
            _controller.Stop();
        }

        public void Refresh()
        {
            _controller.Refresh();
        }

        #region IDisposable Members

        public void Dispose()
        {
            _controller.Dispose();
        }

        #endregion Members
    }
}
