#region Using directives

using System;
using System.Diagnostics;
using System.Threading;

#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    public static class RemoteAccessClient
    {
        public static ChannelType ChannelType = ChannelType.TCP;

        /// <summary>
        /// Starts <paramref name="fullExePath"/> with <paramref name="exeName"/> as its first argument and the host's
        /// arguments after it, then connects to the server that the started host opens at <paramref name="pipeUri"/>.
        /// The session pids and the test mode are for a launch into the user's desktop session, which needs Windows;
        /// here the program starts as the caller's user.
        /// </summary>
        public static IRemoteAccessClient LaunchAndConnect(string pipeUri, string fullExePath, string exeName, int port,
            Type[] knownTypes, string clientName, string appDirPath, int winlogonPid, int explorerPid, int openTimeoutSec,
            int sendTimeoutSec, int closeTimeoutSec, bool testMode, string userSid)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fullExePath, string.Format(
                "{0} -parentid:{1} -port:{2} -launchedByClient:{3} -userSid:{4}",
                exeName, Process.GetCurrentProcess().Id, port, pipeUri, userSid));
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = appDirPath;
            Process.Start(startInfo);
            // The started program opens its server a moment later; until then a channel cannot be made.
            WCFClient client = null;
            for (DateTime end = DateTime.Now.AddSeconds(openTimeoutSec); client == null; Thread.Sleep(500))
            {
                try
                {
                    client = WCFClient.CreateClient(clientName, "localhost", port, false,
                        openTimeoutSec, sendTimeoutSec, closeTimeoutSec, pipeUri);
                }
                catch (Exception)
                {
                    if (DateTime.Now > end)
                    {
                        throw;
                    }
                }
            }
            try
            {
                client.Connect(string.Empty);
            }
            catch (Exception)
            {
                client.Dispose();
                throw;
            }
            return new Client(client, knownTypes);
        }

        private sealed class Client : IRemoteAccessClient
        {
            private readonly WCFClient _client;
            private readonly Type[] _knownTypes;

            internal Client(WCFClient client, Type[] knownTypes)
            {
                _client = client;
                _knownTypes = knownTypes;
            }

            public object CallRemote(string routingContext, int methodId, params object[] methodParams)
            {
                byte[] request = RemoteAccessServer.SerializeObjectArrayToBytes(
                    new object[] { methodId, methodParams ?? new object[0] }, _knownTypes, false);
                object[] reply = RemoteAccessServer.DeserializeBytesToObjectArray(
                    _client.SendMessageData(routingContext, request), _knownTypes, false);
                if (reply.Length < 4)
                {
                    throw new RemoteCallFailedException(RemoteCallFailedKind.SerializationError, null, "Empty reply.");
                }
                if ((int)reply[0] != (int)RemoteCallFailedKind.Success)
                {
                    throw new RemoteCallFailedException((RemoteCallFailedKind)(int)reply[0], (string)reply[1], (string)reply[2]);
                }
                return reply[3];
            }

            public void Dispose()
            {
                _client.Dispose();
            }
        }
    }
}
