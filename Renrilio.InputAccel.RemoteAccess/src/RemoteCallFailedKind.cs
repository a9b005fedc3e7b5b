#region Using directives


#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    public enum RemoteCallFailedKind : int
    {
        Success = 0,
        RemoteCallErrorBase = 3600,
        TransportError = RemoteCallErrorBase + 1,
        ServerShutdown = RemoteCallErrorBase + 2,
        CallExecutionError = RemoteCallErrorBase + 3,
        InvalidIdOrParams = RemoteCallErrorBase + 4,
        CallExecutionRecoverableError = RemoteCallErrorBase + 5,
        SerializationError = RemoteCallErrorBase + 6,
        InvalidConnection = RemoteCallErrorBase + 7
    }
}
