
/*
 * Replaces the invoker of every dispatch operation with one that checks the sender before running
 * the operation. When no remote users group is configured and the sender's address is not
 * loopback, the operation is skipped and the reply is a 403 with no body. With a group configured,
 * every request runs, and AuthenticationManager later decides who counts. InvokeBegin and
 * InvokeEnd forward to the wrapped invoker unchanged.
 */
namespace Renrilio.Torravo.WebCaptureService
{
    using System;
    using System.Collections.ObjectModel;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Web;

    /// <summary>
    /// Refuses requests from other machines with 403, without running the operation, unless a
    /// remote users group is configured; the members of that group are then told apart by
    /// AuthenticationManager.
    /// </summary>
    class IPBlockerBehavior : IServiceBehavior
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
                    foreach (DispatchOperation operation in ed.DispatchRuntime.Operations)
                    {
                        // Done in ApplyDispatchBehavior, once the dispatchers exist. Each
                        // operation keeps its old invoker inside the wrapper.
                        operation.Invoker = new BlockingInvoker(operation.Invoker, this);
                    }
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        internal bool Refuses(MessageProperties requestProperties)
        {
            return string.IsNullOrEmpty(_remoteAccessGroup) && AuthenticationManager.IsRemote(requestProperties);
        }

        /// <summary>
        /// Runs the operation only for a caller the blocker lets through.
        /// </summary>
        private class BlockingInvoker : IOperationInvoker
        {
            private readonly IOperationInvoker _inner;
            private readonly IPBlockerBehavior _blocker;

            public BlockingInvoker(IOperationInvoker inner, IPBlockerBehavior blocker)
            {
                _inner = inner;
                _blocker = blocker;
            }

            /// <summary>
            /// Reports the wrapped invoker's mode, so the dispatcher takes the same path it would
            /// have taken without the wrapper.
            /// </summary>
            public bool IsSynchronous { get { return _inner.IsSynchronous; } }

            public object[] AllocateInputs()
            {
                return _inner.AllocateInputs();
            }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                MessageProperties properties = OperationContext.Current.IncomingMessageProperties;
                // Most requests pass straight through; the rest of the method builds the refusal.
                if (!_blocker.Refuses(properties))
                    return _inner.Invoke(instance, inputs, out outputs);

                // The remote endpoint property is present here, because IsRemote returns true only
                // after finding it.
                Program.WebScanServiceTracer.TraceInformation("Request from {0} refused: remote access is not configured",
                    ((RemoteEndpointMessageProperty)properties[RemoteEndpointMessageProperty.Name]).Address);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
                WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
                // The out parameter must be set even though the operation did not run. An empty
                // array and a null result give an empty reply.
                outputs = new object[0];
                return null;
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                return _inner.InvokeBegin(instance, inputs, callback, state);
            }

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
            {
                return _inner.InvokeEnd(instance, out outputs, result);
            }
        }
    }
}
