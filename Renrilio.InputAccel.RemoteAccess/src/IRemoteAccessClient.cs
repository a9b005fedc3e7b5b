#region Using directives

using System;

#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    /// <summary>
    /// Interface for Remote Access Client
    /// </summary>
    public interface IRemoteAccessClient: IDisposable
    {
        /// <summary>
        /// Sends a call by method id with its parameters, routed by the given context; returns the
        /// remote result.
        /// </summary>
        object CallRemote(string routingContext, int methodId, params object[] methodParams);
    }
}
