/*
 * Hosts the remote access service in-process and hands every client call to an
 * IRemoteMessageReceiver. CreateServerEndPoint builds the WCF host over one of three bindings: web
 * HTTP with JSON, named pipe, or NetTcp. Open must then be called before clients can reach it.
 * Connect and Disconnect go to the receiver. MessageData goes through
 * RemoteAccessServer.ProcessMessage with that same receiver. Dispose shuts the host down and can
 * be called more than once.
 */
#region Using directives

using System;
using System.ServiceModel;
using System.ServiceModel.Description;

#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    /// <summary>
    /// One instance, the one given to ServiceHost, serves every call, and calls may run at the same
    /// time on several threads. The receiver must therefore cope with concurrent calls.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal sealed class RemoteAccessEndPoint : IRemoteAccessServer, IDisposable
    {
        internal const string ServerPath = "Renrilio.InputAccel.Core.RemoteAccessServer";
        /// <summary>
        /// The Mono.Runtime type exists only under Mono; the flag keeps named pipes off there and
        /// sends such setups to NetTcp.
        /// </summary>
        internal static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
        private readonly IRemoteMessageReceiver _receiver;
        private readonly bool _httpJson;
        private ServiceHost _host;
        private int _port;

        private RemoteAccessEndPoint(IRemoteMessageReceiver receiver, bool httpJson, int port)
        {
            _receiver = receiver;
            _httpJson = httpJson;
            _port = port;
        }

        public int Port
        {
            get { return _port; }
        }

        internal static RemoteAccessEndPoint CreateServerEndPoint(IRemoteMessageReceiver receiver, int serverPort,
            Type[] knownTypes, RemoteAccessServer owner, bool httpJson, string uri = null)
        {
            RemoteAccessEndPoint endPoint = new RemoteAccessEndPoint(receiver, httpJson, serverPort);
            endPoint._host = new ServiceHost(endPoint);
            if (httpJson)
            {
                WebHttpBinding webHttpBinding = new WebHttpBinding();
                // Lets arrays of up to 250 MB pass inside messages of up to 500 MB; larger
                // messages are rejected by the binding.
                webHttpBinding.ReaderQuotas.MaxArrayLength = 262144000;
                webHttpBinding.MaxReceivedMessageSize = 524288000L;
                endPoint._host.AddServiceEndpoint(typeof(IRemoteAccessServer), webHttpBinding,
                    "http://localhost:" + serverPort + "/" + ServerPath).Behaviors.Add(new WebScriptEnablingBehavior());
            }
            else if (RemoteAccessServer.ChannelType == ChannelType.NamedPipe && !IsMono)
            {
                NetNamedPipeBinding pipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                pipeBinding.ReaderQuotas.MaxArrayLength = 262144000;
                pipeBinding.MaxReceivedMessageSize = 524288000L;
                // A given uri replaces the whole default pipe address.
                endPoint._host.AddServiceEndpoint(typeof(IRemoteAccessServer), pipeBinding, uri ?? "net.pipe://localhost/" + ServerPath);
            }
            else
            {
                endPoint._host.AddServiceEndpoint(typeof(IRemoteAccessServer), CreateTcpBinding(), TcpAddress("localhost", serverPort, uri));
            }
            return endPoint;
        }

        // Under Mono a named pipe channel is carried by NetTcp on the given port, with the pipe address's path.
        internal static string TcpAddress(string host, int port, string uri)
        {
            string path = uri == null ? ServerPath : new Uri(uri).AbsolutePath.TrimStart('/');
            return "net.tcp://" + host + ":" + port + "/" + path;
        }

        internal static NetTcpBinding CreateTcpBinding()
        {
            // Transport security with a reliable session enabled; the session stays open through
            // up to 72 idle hours.
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.Transport, true);
            if (binding.ReliableSession != null)
            {
                binding.ReliableSession.InactivityTimeout = new TimeSpan(72, 0, 0);
            }
            binding.ReaderQuotas.MaxArrayLength = 262144000;
            binding.MaxReceivedMessageSize = 524288000L;
            return binding;
        }

        public string GetNewConnectionId()
        {
            // 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        public void Open()
        {
            _host.Open();
        }

        public void Dispose()
        {
            // Setting _host to null makes a second Dispose do nothing. When Close throws, the host
            // is aborted instead so it is still torn down.
            if (_host != null)
            {
                try
                {
                    _host.Close();
                }
                catch (Exception)
                {
                    _host.Abort();
                }
                _host = null;
            }
        }

        public string Connect(string clientName, string connectionId)
        {
            // A null or empty id gets a fresh one; a given id is kept, so a client can reconnect
            // under the same id. The caller must send the returned id with MessageData and
            // Disconnect.
            if (string.IsNullOrEmpty(connectionId))
            {
                connectionId = GetNewConnectionId();
            }
            _receiver.OnClientConnect(connectionId, clientName);
            return connectionId;
        }

        public void Disconnect(string connectionId)
        {
            _receiver.OnClientDisconnect(connectionId);
        }

        public byte[] MessageData(string connectionId, string routingContext, byte[] data)
        {
            // Passes on whether this endpoint was built for HTTP with JSON, so the message is
            // handled for that binding.
            return RemoteAccessServer.ProcessMessage(connectionId, routingContext, data, _receiver, _httpJson);
        }
    }
}
