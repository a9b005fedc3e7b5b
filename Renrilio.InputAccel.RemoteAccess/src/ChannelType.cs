namespace Renrilio.InputAccel.RemoteAccess
{
    /// <summary>
    /// The communication channel type that the server should use
    /// </summary>
    public enum ChannelType
    {
        /// <summary>
        /// Http/TCP Communication
        /// </summary>
        TCP,
        /// <summary>
        /// Named Pipe communication (client is on local machine)
        /// </summary>
        NamedPipe
    }
}
