/*
 * Client side of the WCF link. It builds a channel factory and proxy for IRemoteAccessServer,
 * connects under a connection id, and sends serialized calls through MessageData. The binding is
 * WebHttpBinding when httpJson is set. Otherwise it is a named pipe or TCP binding chosen by
 * RemoteAccessClient.ChannelType, with TCP always used on Mono. SendMessageData, Connect and
 * Dispose take _thisLock, so one call runs at a time per client. The private helpers re-enter the
 * same lock, which a Monitor allows. Broken channels are rebuilt: OpenChannel and Connect retry
 * once a second, and SendMessageData reconnects and resends once after communication errors.
 */
#region Using directives

using System;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;

#endregion


namespace Renrilio.InputAccel.RemoteAccess
{
    internal sealed class WCFClient: ISendMessageData, IDisposable
    {
        /// <summary>
        /// Proxy created from the current _channelFactory. Every caller of CreateProxyServer stores
        /// the new proxy here.
        /// </summary>
        IRemoteAccessServer _remoteServer = null;
        string _serverHost = "localhost";
        int _port = defaultPort;
        object _thisLock = new object();
        /// <summary>
        /// Timeouts in seconds. The constructor overrides them only with positive arguments.
        /// </summary>
        int _channelOpenTimeoutInSec = 60;
        int _sendTimeout = 60;
        int _closeTimeout = 60;
        const int defaultPort = 10091;
        ChannelFactory<IRemoteAccessServer> _channelFactory;

        string _clientName;
        /// <summary>
        /// Id returned by the server's Connect and sent with MessageData and Disconnect.
        /// </summary>
        string _connectionId;
        bool _useHttpJson = false;
        /// <summary>
        /// The id first passed to Connect, kept so that ReconnectAndSend asks for the same one.
        /// </summary>
        private string _connectionIdArg;
        private string _uri;

        /// <summary>
        /// Builds the factory and proxy at once but neither opens nor connects them. Connect must
        /// follow to obtain a connection id.
        /// </summary>
        private WCFClient(string clientName, string serverHost, int port, 
            bool httpJson, int openTimeoutInSecs, int sendTimeoutInSecs, int closeTimeoutInSecs, string uri)
        {
            _uri = uri;
			if (openTimeoutInSecs > 0)
			{
                _channelOpenTimeoutInSec = openTimeoutInSecs;
			}
            if (sendTimeoutInSecs > 0)
            {
                _sendTimeout = sendTimeoutInSecs;
			}
            if (closeTimeoutInSecs > 0)
            {
                _closeTimeout = closeTimeoutInSecs;
			}

            // CreateProxyServer closes an existing factory first, and null here means there is
            // nothing to close.
            _channelFactory = null;
            _connectionIdArg = string.Empty;

            _clientName = clientName;
            _serverHost = serverHost;
            _useHttpJson = httpJson;
            _port = port;
            // Zero or a negative port falls back to 10091.
            if (port <= 0)
            {
                _port = defaultPort;
            }
            _remoteServer = CreateProxyServer();
		}

        /// <summary>
        /// Opens the channel if needed and sends one message under the current connection id. A
        /// faulted channel or any CommunicationException leads to a single ReconnectAndSend. An
        /// exception thrown by that retry leaves this method unwrapped. A timeout and any other
        /// failure become a TransportError.
        /// </summary>
        public byte[] SendMessageData(string routingContext, byte[] data)
        {
            lock (_thisLock)
            {
                try
                {
                    OpenChannel(_channelOpenTimeoutInSec);
                    return _remoteServer.MessageData(_connectionId , routingContext, data);
                }
                catch (CommunicationObjectFaultedException)
                {
                    return ReconnectAndSend(routingContext, data);
                }
                catch (RemoteCallFailedException)
                {
                    throw;
                }
                catch (CommunicationException)
                {
                    return ReconnectAndSend(routingContext, data);
                }
                catch (TimeoutException e)
                {
                    // Under Mono the channel stays open and would give the late reply to the next call: a new one is made.
                    try
                    {
                        _remoteServer = CreateProxyServer();
                    }
                    catch (Exception)
                    {
                        // A server that is gone takes no new channel; the old one is closed all the same.
                    }
                    // Reported as TransportError, which RemoteCallFailedException counts as
                    // recoverable. The call is not retried here.
                    throw new RemoteCallFailedException(RemoteCallFailedKind.TransportError, e.GetType().FullName, e.Message);
                }
                catch (Exception e)
                {
                    throw new RemoteCallFailedException(RemoteCallFailedKind.TransportError, e.GetType().FullName, e.Message);
                }
            }
        }

        /// <summary>
        /// Tells the server to disconnect, then closes the factory, or aborts it when Close throws.
        /// A faulted factory is dropped without Close or Abort. If Disconnect throws, the failure
        /// is traced and the factory aborted, but _remoteServer stays set, so a later Dispose tries
        /// again. After a successful Dispose, further calls do nothing.
        /// </summary>
        public void Dispose()
        {
            lock (_thisLock)
            {
                if (_remoteServer != null)
                {
                    try
                    {
                        Disconnect();
                        try
                        {
                            if (_channelFactory.State != CommunicationState.Faulted)
                            {
                                _channelFactory.Close();
                            }
                        }
                        catch (Exception)
                        {
                            _channelFactory.Abort();
                        }
                        _channelFactory = null;
                        _remoteServer = null;
                    }
                    catch (Exception e)
                    {
                        TraceAdapter.Tracer.TracePublish(e, "Client close failed for connection: " + _connectionId);
                        _channelFactory.Abort();
                    }
                }
            }
        }

        internal static WCFClient CreateClient(string clientName, string serverHost, int port,
            bool httpJson, int openTimeoutInSecs, int sendTimeoutInSecs, int closeTimeoutInSecs, string uri = null)
        {
            return new WCFClient(clientName, serverHost, port, httpJson, openTimeoutInSecs, sendTimeoutInSecs, closeTimeoutInSecs, uri);
        }

        /// <summary>
        /// Records the requested id first so ReconnectAndSend can reuse it. It then opens the
        /// channel and stores the id the server returns, which later calls send.
        /// </summary>
        internal void Connect(string connectionId)
        {
            lock (_thisLock)
            {
                _connectionIdArg = connectionId;
                OpenChannel(_channelOpenTimeoutInSec);
                _connectionId = Connect(connectionId, _channelOpenTimeoutInSec);
            }
        }

        /// <summary>
        /// Opens the channel first, because the factory may still be new or may have faulted.
        /// </summary>
        private void Disconnect()
        {
            lock (_thisLock)
            {
                OpenChannel(_channelOpenTimeoutInSec);
                _remoteServer.Disconnect(_connectionId);
            }
        }

        /// <summary>
        /// Opens the factory when it is new. When it has faulted, it rebuilds the proxy and opens
        /// the new factory; any other state is left alone. If the endpoint is not found, it sleeps
        /// one second and recurses with one second less. A timeout of 60 therefore allows at most
        /// 60 attempts with 59 waits before rethrowing.
        /// </summary>
        private void OpenChannel(int timeoutInSec)
        {
            lock (_thisLock)
            {
                try
                {
                    switch (_channelFactory.State)
                    {
                        case CommunicationState.Faulted:
                            _remoteServer = CreateProxyServer();
                            _channelFactory.Open(new TimeSpan(0, 0, timeoutInSec));
                            break;

                        case CommunicationState.Created:
                            _channelFactory.Open(new TimeSpan(0, 0, timeoutInSec));
                            break;

                        default:
                            break;
                    }
                }
                catch (EndpointNotFoundException)
                {
                    if (timeoutInSec > 1)
                    {
                        int waitSec = 1;
                        Thread.Sleep(waitSec * 1000);
                        OpenChannel(timeoutInSec - waitSec);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (Exception e)
                {
                    // Other failures are written to the console and then rethrown to the caller.
                    Console.WriteLine(e.ToString());
                    throw;
                }
			}
        }

        /// <summary>
        /// Closes any existing factory, builds a new one for the chosen binding and returns a proxy
        /// from it. Every binding allows arrays of up to 262,144,000 elements and messages of up to
        /// 524,288,000 bytes. The web binding ignores the configured timeouts: open and close are
        /// fixed at one hour, and send keeps the binding default.
        /// </summary>
        private IRemoteAccessServer CreateProxyServer()
        {
            lock (_thisLock)
            {
                if (_channelFactory != null)
                {
                    CloseChannel();
				}
                if (_useHttpJson)
                {
                    Uri baseAddress = new Uri("http://" + _serverHost + ":" + _port + "/" + "Renrilio.InputAccel.Core.RemoteAccessServer");
                    WebHttpBinding webHttpBinding = new WebHttpBinding();
                    webHttpBinding.OpenTimeout = new TimeSpan(1, 0 , 0);
                    webHttpBinding.CloseTimeout = new TimeSpan(1, 0, 0);
                    webHttpBinding.ReaderQuotas.MaxArrayLength = 262144000;
                    webHttpBinding.MaxReceivedMessageSize = 524288000L;
                    _channelFactory = new ChannelFactory<IRemoteAccessServer>(webHttpBinding, new EndpointAddress(baseAddress.ToString()));
                    _channelFactory.Endpoint.Behaviors.Add(new WebScriptEnablingBehavior());
                    return _channelFactory.CreateChannel();
                }
                // Named pipes are skipped under Mono, and goto default moves on to the TCP case.
                switch (RemoteAccessClient.ChannelType)
                {
                    case ChannelType.NamedPipe:
                        if (RemoteAccessEndPoint.IsMono)
                        {
                            goto default;
                        }
                        NetNamedPipeBinding pipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                        pipeBinding.OpenTimeout = new TimeSpan(0, 0, _channelOpenTimeoutInSec);
                        pipeBinding.SendTimeout = new TimeSpan(0, 0, _sendTimeout);
                        pipeBinding.ReaderQuotas.MaxArrayLength = 262144000;
                        pipeBinding.MaxReceivedMessageSize = 524288000L;
                        // A given _uri replaces the default pipe address. Host and port are not
                        // used for pipes.
                        _channelFactory = new ChannelFactory<IRemoteAccessServer>(pipeBinding, _uri ?? "net.pipe://localhost/Renrilio.InputAccel.Core.RemoteAccessServer");
                        break;

                    default:
                        Uri baseAddress = new Uri(RemoteAccessEndPoint.TcpAddress(_serverHost, _port, _uri));
                        // Transport security, with reliable sessions enabled by the second
                        // argument.
                        NetTcpBinding binding = new NetTcpBinding(SecurityMode.Transport, true);
                        if (binding.ReliableSession != null) // Mono's NetTcpBinding has no reliable session
                        {
                            binding.ReliableSession.InactivityTimeout = new TimeSpan(72 ,0 ,0); //Hours
                        }
                        binding.OpenTimeout = new TimeSpan(0, 0, _channelOpenTimeoutInSec);
                        binding.SendTimeout = new TimeSpan(0, 0, _sendTimeout);
                        binding.ReaderQuotas.MaxArrayLength = 262144000;
                        binding.MaxReceivedMessageSize = 524288000L; 
                        _channelFactory = new ChannelFactory<IRemoteAccessServer>(binding, new EndpointAddress(baseAddress.ToString()));
                        break;
				}
				return _channelFactory.CreateChannel(); 
            }
        }

        /// <summary>
        /// Calls the server's Connect until it succeeds or the seconds run out, waiting one second
        /// between tries. A missing endpoint only waits, while a faulted proxy is rebuilt first.
        /// After each wait, the channel is reopened with the remaining seconds, and any exception
        /// from OpenChannel ends the loop early. Other exceptions from Connect leave at once.
        /// Example: with 60 seconds and no server, attempts run while 60 down to 2 seconds remain,
        /// then the last exception is rethrown. With 1 or less, no attempt is made and an empty
        /// string is returned.
        /// </summary>
        private string Connect(string connectionId, int timeoutInSec)
        {
            lock (_thisLock)
            {
                string result = string.Empty;
                Exception throwException = null;
                while (timeoutInSec > 1)
                {
                    bool wait = false;
                    try
                    {
                        result = _remoteServer.Connect(this._clientName, connectionId);
                        throwException = null;
                        break;
                    }
                    catch (EndpointNotFoundException e)
                    {
                        throwException = e;
                        wait = true;
                    }
                    catch (CommunicationObjectFaultedException e)
                    {
                        throwException = e;
                        wait = true;
                        _remoteServer = CreateProxyServer();
                    }
                    if (!wait)
                    {
                        continue;
                    }
                    wait = false;
                    int waitSec = 1;
                    Thread.Sleep(waitSec * 1000);
                    timeoutInSec -= waitSec;
                    OpenChannel(timeoutInSec);
                }
                if (throwException != null)
                {
                    throw throwException;
                }
                return result;
            }
        }

        /// <summary>
        /// Close failures are ignored and leave _channelFactory set. Its only caller,
        /// CreateProxyServer, replaces the factory right afterwards in either case.
        /// </summary>
        private void CloseChannel()
        {
            lock (_thisLock)
            {
                if (_channelFactory != null)
                {
                    try
                    {
                        _channelFactory.Close(new TimeSpan(0, 0, _closeTimeout));
                        _channelFactory = null;
                    }
                    catch(Exception)
                    { 
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the factory and proxy and opens the channel. It then connects again with the id
        /// first given to Connect and resends the message once. The id the server returns replaces
        /// _connectionId. Exceptions here are not caught, so they reach SendMessageData's caller
        /// directly.
        /// </summary>
        private byte[] ReconnectAndSend(string routingContext, byte[] data)
        {
            lock (_thisLock)
            {
                _remoteServer = CreateProxyServer();
                OpenChannel(_channelOpenTimeoutInSec);
                _connectionId = Connect(_connectionIdArg, _channelOpenTimeoutInSec);
                return _remoteServer.MessageData(_connectionId, routingContext, data);
            }
        }
    }
}
