/*
 * A host implements this callback to receive client connects, disconnects and remote calls.
 * GetKnownTypes supplies the extra types that the serializers must accept for parameters and
 * results.
 */
#region Using directives

#endregion

#region Using directives

using System;

#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    public interface IRemoteMessageReceiver
    {
        Type[] GetKnownTypes();
        void OnClientConnect(string connectionId, string clientName);
        void OnClientDisconnect(string connectionId);
        object OnCallRemote(string connectionId, string routingInfo, int methodId, params object[] methodParams);
    }
}
