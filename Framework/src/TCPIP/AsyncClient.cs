using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using EVRALIX.Common;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.Common.Framework.Annotations;

namespace EVRALIX.ZALSAVIO.Common.Framework.TCPIP
{
    public class AsyncClient : AsyncBase
    {
        public AsyncClient(ThreadExceptionEventHandler onThreadExceptionCallback) : base(onThreadExceptionCallback)
        {
        }

        /// <summary>
        /// Returns a snapshot copy taken under the connection lock, so callers can iterate it while
        /// connections open and close.
        /// </summary>
        [NotNull]
        public IList<IConnectionStatus> ConnectionStatuses()
        {
            lock (ConnectionLock)
            {
                return new List<IConnectionStatus>(Connections);
            }
        }

        /// <summary>
        /// Start a connection, but do not block while doing so.
        /// <para>
        /// The result of the operation will be returned via the main event loop callback.
        /// </para>
        /// </summary>
        /// <param name="localNic">if supplied, the socket will be bound to the first IP address of the type we are connecting to and the designated NetworkInterface</param>
        /// <param name="ipAddress">ip address or the remote endpoint</param>
        /// <param name="portNumber">port number of the remote endpoint</param>
        /// <param name="requestId">guid or other unique identifier used internally by Peer Services</param>
        /// <param name="context">object that will be stored and returned later for use by the caller. This object is never used by the TCPIP sub-system</param>
        public void BeginConnect([CanBeNull] NetworkInterface localNic, [NotNull] IPAddress ipAddress, int portNumber, uint requestId, object context)
        {
            ConnectToArgs connectToArgs = new ConnectToArgs(localNic, ipAddress, portNumber, true, requestId, context);
            ConnectTo(connectToArgs);
        }

        /// <summary>
        /// establishes a connection.  This method might block for up to a couple of seconds.
        /// </summary>
        /// <param name="localNic"></param>
        /// <param name="ipAddress">ip address of the remote endpoint</param>
        /// <param name="portNumber"></param>
        /// <param name="requestId">guid or other unique identifier used internally by Peer Services</param>
        /// <param name="context">object that will be stored and returned later for use by the caller. This object is never used by the TCPIP sub-system</param>
        public void Connect([CanBeNull] NetworkInterface localNic, [NotNull] IPAddress ipAddress, int portNumber, uint requestId, object context)
        {
            ConnectTo(localNic, ipAddress, portNumber, false, requestId, context);
        }

        public void ConnectTo(NetworkInterface localNic, IPAddress ipAddress, int portNumber, bool isAsync,
            uint requestId, object context)
        {
            ConnectToArgs connectToArgs = new ConnectToArgs(localNic, ipAddress, portNumber, isAsync, requestId, context);
            ConnectTo(connectToArgs);
        }

        /// <summary>
        /// ConnectTo is a non-blocking action unless a synchronous connection is requested.
        /// <para>
        /// If there is a connected state change, we will learn about it via the OnConnected callback
        /// </para>
        /// </summary>
        private void ConnectTo(ConnectToArgs st)
        {
            if (st == null)
                throw new DacssExceptionNullValue("ConnectToArgs");

            var mustClean = true;
            Socket s = null;
            try
            {
                IPEndPoint remoteEndpoint = new IPEndPoint(st.IpAddress, st.PortNumber);
                s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                if (null != st.LocalNic)
                {
                    IPInterfaceProperties ipProps = st.LocalNic.GetIPProperties();
                    if (ipProps?.UnicastAddresses != null && ipProps.UnicastAddresses.Count > 0)
                    {
                        // Only the first IPv4 unicast address of the adapter is used, since the
                        // socket is always IPv4; an adapter with no IPv4 address leaves the socket
                        // unbound.
                        foreach (UnicastIPAddressInformation unicastIpAddress in ipProps.UnicastAddresses)
                        {
                            if (unicastIpAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                // Binding to a chosen local address with port 0 lets the system
                                // pick a free port; shared address use is relaxed so the bind does
                                // not clash with other sockets on that address.
                                s.ExclusiveAddressUse = false;
                                IPEndPoint localEndpoint = new IPEndPoint(unicastIpAddress.Address, 0);
                                s.Bind(localEndpoint);
                                break;
                            }
                        }
                    }
                }

                // The socket travels with the arguments so the completion callback can end the
                // connect and recover the request id and context.
                var pair = new Pair<Socket, object>(s, st);
                var result = s.BeginConnect(remoteEndpoint, OnConnected, pair);

                if (!st.Async)
                {
                    // Blocks until the connect attempt completes or fails; OnConnected has already
                    // run its completion work by the time the handle is signalled or shortly
                    // after, so the result is not inspected here.
                    result.AsyncWaitHandle.WaitOne();
                    result.AsyncWaitHandle.Close();
                }

                // Past this point the socket belongs to OnConnected, which ends the connect and
                // hands it to a connection; only failures before this line close it here.
                mustClean = false;
            }
            catch (SocketException x)
            {
                SystemLogger.Instance.LogError(x);
                OnDisconnected(0, st.RequestId, st.Context);
            }
            catch (ObjectDisposedException x)
            {
                SystemLogger.Instance.LogError(x);
            }
            catch (Exception x)
            {
                SystemLogger.Instance.LogError(x);
                throw;
            }
            finally
            {
                if (mustClean && s != null)
                {
                    if (s.Connected)
                        s.Shutdown(SocketShutdown.Both);
                    s.Close();
                }
            }
        }


        private void OnConnected(IAsyncResult r)
        {
            try
            {
                var pair = (Pair<Socket, object>) r.AsyncState;
                var soc = pair.First;
                var st = pair.Second as ConnectToArgs;

                // Throws if the remote endpoint refused or was unreachable; in that case no
                // connection is created and no Connected event is raised; the caller is told by a
                // Disconnected event for connection 0 with the request id.
                soc.EndConnect(r);

                // Creating the connection also adds it to the tracked inventory before its thread
                // starts, so Send and Disconnect can find it by id.
                var oAsyncConnection = NewTcpipConnection(this, soc, st != null ? st.Context : "st null on connect");
                uint conId = oAsyncConnection.ConnectionId;

                SystemLogger.Instance.LogInfo("New connection: {0} - ip: {1}", conId, oAsyncConnection.IpAddress);

                oAsyncConnection.LaunchThread($"{oAsyncConnection.IpAddress}:{conId}", ApartmentState.MTA, false);

                // Subscribers receive the caller's context; a missing argument object reports
                // request id 0.
                OnConnected(conId, st?.RequestId ?? 0, st?.Context);
            }
            catch (SocketException x)
            {
                SystemLogger.Instance.LogError(x);
                var failedSoc = ((Pair<Socket, object>) r.AsyncState).First;
                if (failedSoc != null && !failedSoc.Connected) failedSoc.Close();
                var failedSt = ((Pair<Socket, object>) r.AsyncState).Second as ConnectToArgs;
                OnDisconnected(0, failedSt?.RequestId ?? 0, failedSt?.Context);
            }
            catch (ObjectDisposedException x)
            {
                SystemLogger.Instance.LogError(x);
            }
            catch (Exception x)
            {
                SystemLogger.Instance.LogError(x);
                throw;
            }
        }
    }
}
