/*
 * Sends one serialized call for a routing context and returns the raw reply bytes.
 */
#region Using directives


#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    public interface ISendMessageData
    {
        byte[] SendMessageData(string routingContext, byte[] data);
    }
}
