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

        internal ClientHandle(Process p, RemoteAccessEndPoint ep, string connectionId)
        {
            _process = p;
            _endPoint = ep;
            _connectionId = connectionId;
        }
    }
}
