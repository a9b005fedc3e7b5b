#region Using directives


#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    /// <summary>
    /// Remote Method Call Exception states
    /// </summary>
    public enum RemoteCallFailedKind
    {
        /// <summary>
        /// Remote call success
        /// </summary>
        Success = 0,
        /// <summary>
        /// Remote call error base value
        /// </summary>
        RemoteCallErrorBase = 3600,
        /// <summary>
        /// Hard error caused communication to fail.  Likely network is down
        /// or the server is not running
        /// </summary>
        TransportError,
        /// <summary>
        /// Server is shutting down - method not accepted
        /// </summary>
        ServerShutdown,
        /// <summary>
        /// Any appliction exception in the execution of the method
        /// </summary>
        CallExecutionError,
        /// <summary>
        /// Either not a registered method id or parameters don't match
        /// registered method id
        /// </summary>
        InvalidIdOrParams,
        /// <summary>
        /// Some error occured but the connection is probably usable
        /// (usually abnormal straight jacket message only)
        /// </summary>
        CallExecutionRecoverableError,
        /// <summary>
        /// Server had trouble serializing the params on the wire
        /// </summary>
        SerializationError,
        /// <summary>
        /// No connection can be established - probably network is down or
        /// locally out of resources
        /// </summary>
        InvalidConnection,
    }
}
