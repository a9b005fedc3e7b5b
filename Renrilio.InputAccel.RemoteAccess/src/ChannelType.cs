namespace Renrilio.InputAccel.RemoteAccess
{
    public enum ChannelType : int
    {
        TCP = 0,
        NamedPipe = 1
    }
}
