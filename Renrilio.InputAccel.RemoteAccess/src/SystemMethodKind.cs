#region Using directives

#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    internal enum SystemMethodKind : int
    {
        ClientToServerPing = 0
    }
}
