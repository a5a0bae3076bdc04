using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using EVRALIX.Common.Circ;

namespace EVRALIX.Common
{
    /// <summary>
    /// Builds the endpoints and bindings that service hosts and clients of the system agree on:
    /// net.tcp://host:port/serviceName, unsecured.
    /// </summary>
    public static class ServiceEndpoints
    {
        /// <summary>
        /// The endpoint of the service; an address that is not an IP address (empty, a name) means this machine.
        /// </summary>
        public static Uri Endpoint(String ipAddress, Int32 portNo, String serviceName)
        {
            IPAddress address;
            String host = ipAddress != null && IPAddress.TryParse(ipAddress, out address) ? ipAddress : "localhost";
            return new Uri(String.Format("net.tcp://{0}:{1}/{2}", host, portNo, serviceName));
        }

        public static Binding DefaultBinding(Int32 maxConnections)
        {
            var binding = new NetTcpBinding(SecurityMode.None)
            {
                MaxReceivedMessageSize = 16 * 1024 * 1024
            };
            if (maxConnections > 0)
            {
                binding.MaxConnections = maxConnections;
            }
            return binding;
        }
    }

    /// <summary>
    /// Hosts the service TService under the contract TContract.
    /// </summary>
    public class ServiceHostBase<TService, TContract> : IDisposable
    {
        private ServiceHost _host;

        /// <summary>Progress and errors of the host, for the caller's log.</summary>
        public event StringDelegate WriteLog;

        public static Uri WebServiceEndpoint(String ipAddress, Int32 portNo, String serviceName)
        {
            return ServiceEndpoints.Endpoint(ipAddress, portNo, serviceName);
        }

        /// <summary>
        /// Opens the service on this machine. Every scheme is served over net.tcp (the transport the clients,
        /// ServiceClientBase, use; Mono has no MSMQ or named-pipe transport).
        /// </summary>
        public ServiceHost Open(IpcBindingScheme scheme, Int32 portNo, String serviceName, Int32 maxConnections)
        {
            Log("Opening {0} service {1} on port {2} over net.tcp", scheme, serviceName, portNo);
            return Open(WebServiceEndpoint(null, portNo, serviceName), maxConnections, null, null);
        }

        /// <param name="binding">Null for the default unsecured net.tcp binding.</param>
        /// <param name="behavior">An extra service behaviour; may be null.</param>
        public ServiceHost Open(Uri endpointServiceUrl, Int32 maxConnections, Binding binding, IServiceBehavior behavior)
        {
            Close();
            var host = new ServiceHost(typeof(TService), endpointServiceUrl);
            host.AddServiceEndpoint(typeof(TContract), binding ?? ServiceEndpoints.DefaultBinding(maxConnections), String.Empty);
            if (behavior != null)
            {
                host.Description.Behaviors.Add(behavior);
            }
            host.Open();
            _host = host;
            Log("Service open at {0}", endpointServiceUrl);
            return host;
        }

        public void Close()
        {
            ServiceHost host = _host;
            _host = null;
            if (host == null)
            {
                return;
            }
            try
            {
                host.Close();
            }
            catch (Exception ex)
            {
                Log("Closing the service failed: {0}", ex.Message);
                host.Abort();
            }
        }

        protected void Log(String format, params Object[] args)
        {
            StringDelegate handler = WriteLog;
            if (handler != null)
            {
                handler(String.Format(format, args));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                Close();
            }
        }
    }

    /// <summary>
    /// Client of a service under the contract TContract: one proxy per call (ProxyFactory/ProxyDispose).
    /// </summary>
    public class ServiceClientBase<TContract> : IDisposable
    {
        private readonly ChannelFactory<TContract> _factory;

        /// <summary>Progress and errors of the client, for the caller's log.</summary>
        public event StringDelegate WriteLog;

        /// <param name="binding">Null for the default unsecured net.tcp binding.</param>
        public ServiceClientBase(String ipAddress, Int32 portNo, String serviceName, Binding binding)
            : this(ServiceEndpoints.Endpoint(ipAddress, portNo, serviceName).ToString(), binding)
        {
        }

        public ServiceClientBase(String endPointAddrStr, Binding binding)
        {
            EndPointAddrStr = endPointAddrStr;
            _factory = new ChannelFactory<TContract>(binding ?? ServiceEndpoints.DefaultBinding(0), new EndpointAddress(endPointAddrStr));
        }

        public String EndPointAddrStr { get; private set; }

        public TContract ProxyFactory()
        {
            Log("Connecting to {0}", EndPointAddrStr);
            return _factory.CreateChannel();
        }

        public void ProxyDispose(ref TContract proxy)
        {
            ICommunicationObject channel = proxy as ICommunicationObject;
            proxy = default(TContract);
            if (channel == null)
            {
                return;
            }
            try
            {
                channel.Close();
            }
            catch (Exception ex)
            {
                Log("Closing the connection to {0} failed: {1}", EndPointAddrStr, ex.Message);
                channel.Abort();
            }
        }

        private void Log(String format, params Object[] args)
        {
            StringDelegate handler = WriteLog;
            if (handler != null)
            {
                handler(String.Format(format, args));
            }
        }

        public void Dispose()
        {
            try
            {
                _factory.Close();
            }
            catch (Exception)
            {
                _factory.Abort();
            }
        }
    }
}
