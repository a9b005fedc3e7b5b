
namespace Renrilio.Torravo.WebCaptureService
{
    using System;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    /// <summary>
    /// CorsBehavior limited to the whitelisted origins (and file:// pages, which browsers send as
    /// origin "null", when allowed): only those get the preflight answer and
    /// Access-Control-Allow-Origin. A URL that matches no operation is answered 404 with no body.
    /// </summary>
    class IncorrectUrlAndCorsBehavior : IServiceBehavior, IDispatchMessageInspector
    {
        private readonly string[] _allowedOrigins;
        private readonly bool _allowFileUrl;

        public IncorrectUrlAndCorsBehavior(string corsWhiteList, bool allowFileUrl)
        {
            _allowedOrigins = (corsWhiteList ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(origin => origin.TrimEnd('/')).ToArray();
            _allowFileUrl = allowFileUrl;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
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
            return request.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            HttpRequestMessageProperty httpRequest = correlationState as HttpRequestMessageProperty;
            if (httpRequest == null)
                return;

            object uriMatched;
            if (OperationContext.Current.IncomingMessageProperties.TryGetValue("UriMatched", out uriMatched) && !(bool)uriMatched)
            {
                reply = CreateReply(HttpStatusCode.NotFound);
                return;
            }

            string origin = httpRequest.Headers["Origin"];
            if (!IsAllowedOrigin(origin))
                return;

            if (httpRequest.Method.Equals("OPTIONS", StringComparison.InvariantCultureIgnoreCase))
            {
                reply = HandleCorsOptionsRequest(httpRequest);
            }

            HttpResponseMessageProperty httpResponseProperties = reply.Properties[HttpResponseMessageProperty.Name] as HttpResponseMessageProperty;
            if (httpResponseProperties != null)
            {
                httpResponseProperties.Headers.Add("Access-Control-Allow-Origin", origin);
            }
        }

        private bool IsAllowedOrigin(string origin)
        {
            if (string.IsNullOrEmpty(origin))
                return false;
            if (_allowFileUrl && (origin == "null" || origin.StartsWith("file://", StringComparison.OrdinalIgnoreCase)))
                return true;
            return _allowedOrigins.Contains(origin.TrimEnd('/'), StringComparer.OrdinalIgnoreCase);
        }

        static Message CreateReply(HttpStatusCode statusCode)
        {
            Message returnMessage = Message.CreateMessage(MessageVersion.None, null);
            returnMessage.Properties.Add(HttpResponseMessageProperty.Name,
                new HttpResponseMessageProperty { StatusCode = statusCode, SuppressEntityBody = true });
            return returnMessage;
        }

        static Message HandleCorsOptionsRequest(HttpRequestMessageProperty httpRequest)
        {
            String corsRequestMethods = httpRequest.Headers["Access-Control-Request-Method"];
            String corsRequestHeaders = httpRequest.Headers["Access-Control-Request-Headers"];

            Message returnMessage = CreateReply(HttpStatusCode.OK);
            HttpResponseMessageProperty httpResponseProperties = (HttpResponseMessageProperty)returnMessage.Properties[HttpResponseMessageProperty.Name];

            if (corsRequestMethods != null) /** must be true for Preflight request **/
            {
                httpResponseProperties.Headers.Add("Access-Control-Allow-Methods", "POST, PUT, GET, OPTIONS");
                httpResponseProperties.Headers.Add("Access-Control-Max-Age", (24 * 60 * 60).ToString(CultureInfo.InvariantCulture));
            }

            if (corsRequestHeaders != null)
            {
                httpResponseProperties.Headers.Add("Access-Control-Allow-Headers", corsRequestHeaders);
            }

            return returnMessage;
        }
    }
}
