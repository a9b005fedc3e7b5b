
/*
 * Makes replies uncacheable. When the host applies dispatch behaviors, the class adds itself as a
 * message inspector to every endpoint of every channel dispatcher. After that, BeforeSendReply
 * stamps three no-cache headers on each outgoing reply. Requests pass unchanged, and
 * AfterReceiveRequest hands back null as the correlation state.
 */
namespace Renrilio.Torravo.WebCaptureService
{
    using System.Collections.ObjectModel;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    /// <summary>
    /// Marks every reply as not to be cached, so a browser always asks the service again.
    /// </summary>
    class NoCacheBehavior : IServiceBehavior, IDispatchMessageInspector
    {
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
                    // The class has no fields, so one instance can be registered on every
                    // endpoint.
                    ed.DispatchRuntime.MessageInspectors.Add(this);
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            // When there is no reply message, there is nothing to stamp.
            if (reply == null)
                return;
            // A reply may carry no HTTP response property yet; one is added so the headers below
            // have a property to go into.
            if (!reply.Properties.ContainsKey(HttpResponseMessageProperty.Name))
            {
                reply.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty());
            }
            HttpResponseMessageProperty httpResponseProperties = (HttpResponseMessageProperty)reply.Properties[HttpResponseMessageProperty.Name];
            httpResponseProperties.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
            httpResponseProperties.Headers["Pragma"] = "no-cache";
            httpResponseProperties.Headers["Expires"] = "0";
        }
    }
}
