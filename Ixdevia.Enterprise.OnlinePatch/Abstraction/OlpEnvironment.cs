/*
 * Resolves names and addresses: the local machine name, an IPv4 address for a host name, and the
 * remote address of the caller of the current WCF operation. Failures come back as IPAddress.None
 * or "(local)" rather than as exceptions.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
    public class OlpEnvironment : IOlpEnvironment
    {
        /// <summary>
        /// Read once at construction and lowercased with the invariant culture, so a later rename
        /// is not seen and the result does not depend on the current culture.
        /// </summary>
        readonly string _currentMachineName = Environment.MachineName.ToLower(CultureInfo.InvariantCulture);

        public string LocalMachineName
        {
            get
            {
                return this._currentMachineName;
            }
        }

        public string LocalMachineIpAddress
        {
            get
            {
                return ResolveIpForHostname(this.LocalMachineName);
            }
        }

        /// <summary>
        /// Returns the first IPv4 address in DNS order; an empty name, no IPv4 address or any
        /// lookup failure all give IPAddress.None, which prints as 255.255.255.255.
        /// </summary>
        public string ResolveIpForHostname(string machineName)
        {
            // get just the IPv4 for the server.
            if (string.IsNullOrEmpty(machineName))
            {
                return IPAddress.None.ToString();
            }
            try
            {
                var ips = Dns.GetHostAddresses(machineName);
                foreach (var ip in ips)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
                return IPAddress.None.ToString();
            }
            catch (Exception)
            {
                return IPAddress.None.ToString();
            }
        }

        /// <summary>
        /// Must run inside a WCF operation, where OperationContext.Current is set; when the message
        /// has no remote endpoint property, "(local)" is returned.
        /// </summary>
        public string ClientAddress
        {
            get
            {
                var context = OperationContext.Current;
                object remoteEndpointProperty;
                context.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out remoteEndpointProperty);
                var address = remoteEndpointProperty as RemoteEndpointMessageProperty;
                if (address == null)
                {
                    return "(local)";
                }
                return address.Address;
            }
        }
    }
}
