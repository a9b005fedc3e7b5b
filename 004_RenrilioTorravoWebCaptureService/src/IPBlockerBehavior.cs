
namespace Renrilio.Torravo.WebCaptureService
{
    using System.Collections.ObjectModel;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Web;

    /// <summary>
    /// Refuses requests from other machines with 403 unless a remote users group is configured;
    /// the members of that group are then told apart by AuthenticationManager.
    /// </summary>
    class IPBlockerBehavior : IServiceBehavior, IDispatchMessageInspector
    {
        private readonly string _remoteAccessGroup;

        public IPBlockerBehavior(string remoteAccessGroup)
        {
            _remoteAccessGroup = remoteAccessGroup;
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
            if (string.IsNullOrEmpty(_remoteAccessGroup) && AuthenticationManager.IsRemote(request.Properties))
            {
                Program.WebScanServiceTracer.TraceInformation("Request from {0} refused: remote access is not configured",
                    ((RemoteEndpointMessageProperty)request.Properties[RemoteEndpointMessageProperty.Name]).Address);
                throw new WebFaultException(HttpStatusCode.Forbidden);
            }
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }
    }
}
