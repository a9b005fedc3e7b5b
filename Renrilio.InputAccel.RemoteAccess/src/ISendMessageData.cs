#region Using directives


#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    public interface ISendMessageData
    {
        byte[] SendMessageData(string routingContext, byte[] data);
    }
}
