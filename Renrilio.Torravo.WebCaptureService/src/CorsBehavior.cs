/*
 * Adds CORS handling to a WCF service. As a service behavior, it registers itself as a message
 * inspector on every endpoint dispatcher. On receipt, it marks HTTP OPTIONS requests by returning
 * the request as correlation state. Before replying, it swaps those replies for a bodiless
 * preflight response and adds "Access-Control-Allow-Origin: *" to any reply that carries HTTP
 * response properties.
 */
namespace Renrilio.Torravo.WebCaptureService
{
    using System;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    class CorsBehavior : IServiceBehavior, IDispatchMessageInspector
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // The class has no fields, so this one instance serves every endpoint of every channel
            // dispatcher.
            foreach (ChannelDispatcher cd in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher ed in cd.Endpoints)
                {
                    ed.DispatchRuntime.MessageInspectors.Add(this);
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            object correlation = null;

            HttpRequestMessageProperty httpRequest = request.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
            if (httpRequest != null)
            {
                // For OPTIONS, the request itself is the correlation state; for other methods,
                // null tells BeforeSendReply to leave the reply in place.
                correlation = httpRequest.Method.Equals("OPTIONS", StringComparison.InvariantCultureIgnoreCase) ? request : null;
            }            

            return correlation;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            Message inputMessage = correlationState as Message;
            if (inputMessage != null)
            {
                // Whatever the operation returned is discarded, and the preflight response still
                // gets the Allow-Origin header below.
                reply = HandleCorsOptionsRequest(inputMessage);
            }

            // Replies without an HTTP response property get no header.
            HttpResponseMessageProperty httpResponseProperties = reply.Properties[HttpResponseMessageProperty.Name] as HttpResponseMessageProperty;
            if (httpResponseProperties != null)
            {
                httpResponseProperties.Headers.Add("Access-Control-Allow-Origin", "*");
            }
        }

        internal static Message HandleCorsOptionsRequest(Message inputMessage)
        {
            // This is a direct cast, so the message must carry an HTTP request property, which
            // AfterReceiveRequest has already checked.
            HttpRequestMessageProperty httpRequest = (HttpRequestMessageProperty)inputMessage.Properties[HttpRequestMessageProperty.Name];
            String corsRequestMethods = httpRequest.Headers["Access-Control-Request-Method"];
            String corsRequestHeaders = httpRequest.Headers["Access-Control-Request-Headers"];

            Message returnMessage = Message.CreateMessage(MessageVersion.None, null);

            HttpResponseMessageProperty httpResponseProperties = new HttpResponseMessageProperty();
            // The 200 status goes out with no entity body.
            httpResponseProperties.SuppressEntityBody = true;
            httpResponseProperties.StatusCode = HttpStatusCode.OK;

            if (corsRequestMethods != null) /** must be true for Preflight request **/
            {
                httpResponseProperties.Headers.Add("Access-Control-Allow-Methods", "POST, PUT, GET, OPTIONS");
                // 24 * 60 * 60 = 86400 seconds, so a browser may cache this preflight result for
                // one day.
                httpResponseProperties.Headers.Add("Access-Control-Max-Age", (24 * 60 * 60).ToString(CultureInfo.InvariantCulture));
            }

            if (corsRequestHeaders != null)
            {
                // The requested headers are echoed back unchanged, so any header the client asks
                // for is allowed.
                httpResponseProperties.Headers.Add("Access-Control-Allow-Headers", corsRequestHeaders);
            }

            returnMessage.Properties.Add(HttpResponseMessageProperty.Name, httpResponseProperties);
            return returnMessage;
        }
    }    
}
