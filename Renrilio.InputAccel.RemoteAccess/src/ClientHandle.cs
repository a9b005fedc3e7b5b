/*
 * Holds the process, endpoint and connection id of one client; it is created only inside this
 * assembly and its fields are set once.
 */
#region Using directives

using System.Diagnostics;

#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    public sealed class ClientHandle
    {
        private readonly Process _process;
        private readonly RemoteAccessEndPoint _endPoint;
        private readonly string _connectionId;

        internal ClientHandle(Process process, RemoteAccessEndPoint endPoint, string connectionId)
        {
            _process = process;
            _endPoint = endPoint;
            _connectionId = connectionId;
        }
    }
}
