/*
 * WCF service contract for the link from client to server. A client calls Connect, then
 * MessageData once for each remote call, then Disconnect. Every operation is a JSON POST.
 */
#region Using directives

using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;

#endregion
 

namespace Renrilio.InputAccel.RemoteAccess
{
    [ServiceContract]
    public interface IRemoteAccessServer
    {
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        string Connect(string clientName, string connectionId);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json)]
        void Disconnect(string connectionId);

        /// <summary>
        /// WrappedRequest lets the three arguments travel as named members of one JSON body.
        /// Disconnect has a single argument and needs no wrapping.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        byte[] MessageData(string connectionId, string routingContext, byte[] data);
    }
}
