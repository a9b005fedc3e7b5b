#region Using directives

using System;

#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    public interface IRemoteAccessClient: IDisposable
    {
        object CallRemote(string routingContext, int methodId, params object[] methodParams);
    }
}
