using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Json;
using Renrilio.InputAccel.RemoteAccess;
using Xunit;

namespace Renrilio.Tests
{
    public class RemoteAccessTests
    {
        private sealed class Receiver : IRemoteMessageReceiver
        {
            public Type[] GetKnownTypes() { return new Type[0]; }
            public void OnClientConnect(string connectionId, string clientName) { }
            public void OnClientDisconnect(string connectionId) { }
            public object OnCallRemote(string connectionId, string routingInfo, int methodId, params object[] methodParams)
            {
                if (methodId == 2)
                {
                    throw new InvalidOperationException("no such job");
                }
                if (methodId == 3)
                {
                    System.Threading.Thread.Sleep(3000);
                }
                return (string)methodParams[0] + methodId;
            }
        }

        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void CallGoesThroughTheServerAndFailuresComeBackAsRemoteCallFailed()
        {
            int port = FreePort();
            string uri = "net.pipe://localhost/Renrilio.InputAccel.Core.RemoteAccessServer1_test";
            RemoteAccessServer.ChannelType = ChannelType.NamedPipe;
            RemoteAccessClient.ChannelType = ChannelType.NamedPipe;
            using (RemoteAccessServer server = RemoteAccessServer.CreateServer(new Receiver(), port, false, uri))
            {
                server.StartServer();
                using (IRemoteAccessClient client = RemoteAccessClient.LaunchAndConnect(uri, "/bin/true", "host.exe", port,
                    new Type[0], "test", "/tmp", 0, 0, 10, 1, 10, true, null))
                {
                    Assert.Equal("call1", client.CallRemote(null, 1, "call"));
                    RemoteCallFailedException e = Assert.Throws<RemoteCallFailedException>(() => client.CallRemote(null, 2, "x"));
                    Assert.Equal(RemoteCallFailedKind.CallExecutionError, e.RemoteCallFailedKind);
                    Assert.Equal("no such job", e.TargetExceptionMessage);
                    // A call that times out leaves no late reply to the next one.
                    Assert.Equal(typeof(TimeoutException).FullName, Assert.Throws<RemoteCallFailedException>(() => client.CallRemote(null, 3, "late")).TargetExceptionClassName);
                    System.Threading.Thread.Sleep(3000);
                    Assert.Equal("next1", client.CallRemote(null, 1, "next"));
                    // A call that times out on a server that is then gone fails the same way.
                    new System.Threading.Thread(() => { System.Threading.Thread.Sleep(300); server.Dispose(); }).Start();
                    Assert.Equal(typeof(TimeoutException).FullName, Assert.Throws<RemoteCallFailedException>(() => client.CallRemote(null, 3, "late")).TargetExceptionClassName);
                }
            }
        }

        [Fact]
        public void JsonServerAnswersAFailedCallInJson()
        {
            DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(object[]));
            MemoryStream request = new MemoryStream();
            json.WriteObject(request, new object[] { 2, new object[] { "x" } });
            byte[] reply = (byte[])typeof(RemoteAccessServer).GetMethod("ProcessMessage", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { "c1", null, request.ToArray(), new Receiver(), true });
            object[] message = (object[])json.ReadObject(new MemoryStream(reply));
            Assert.Equal((int)RemoteCallFailedKind.CallExecutionError, message[0]);
            Assert.Equal("no such job", message[2]);
        }
    }
}
