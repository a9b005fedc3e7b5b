#region Using directives

#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    /// <summary>
    /// Simple constants used to identify the "system methods"
    /// </summary>
    internal enum SystemMethodKind
    {
        /// <summary>
        /// Reserved id for pings, kept separate from application method ids.
        /// </summary>
        ClientToServerPing,
    }
}
