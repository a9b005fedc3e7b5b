
/*
 * Works as a service behavior and as a message inspector on every endpoint. During
 * ApplyDispatchBehavior it sorts each contract's operations and records each web operation's
 * endpoint address, HTTP method and URI template. For each request, AfterReceiveRequest checks the
 * path and method against those records. It passes the request and the outcome to BeforeSendReply
 * as correlation state. BeforeSendReply turns an unmatched reply into a bodiless 404. For a
 * matched request from an allowed origin, it adds Access-Control-Allow-Origin and answers OPTIONS
 * with CorsBehavior's preflight reply.
 */
namespace Renrilio.Torravo.WebCaptureService
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Web;

    /// <summary>
    /// CorsBehavior limited to the whitelisted origins (and file:// pages, which browsers send as
    /// origin "null", when allowed): only those get the preflight answer and
    /// Access-Control-Allow-Origin. A URL that matches no operation is answered 404 with no body.
    /// </summary>
    class IncorrectUrlAndCorsBehavior : IServiceBehavior, IDispatchMessageInspector
    {
        /// <summary>
        /// Endpoint address, HTTP method and URI template of each web operation of the host.
        /// </summary>
        private readonly List<Tuple<Uri, string, UriTemplate>> _operations = new List<Tuple<Uri, string, UriTemplate>>();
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
            // Mono's web dispatcher takes the first operation whose template matches, .NET the most literal one:
            // those with fewer path variables go first, so that "{session}/filters" wins over "{session}/{job}".
            foreach (ServiceEndpoint endpoint in serviceDescription.Endpoints)
            {
                // OrderBy is stable, so operations with equal counts keep their declared order;
                // the collection is then rebuilt in that order.
                List<OperationDescription> operations = endpoint.Contract.Operations.OrderBy(od => PathVariables(od)).ToList();
                endpoint.Contract.Operations.Clear();
                operations.ForEach(endpoint.Contract.Operations.Add);
            }
            foreach (ServiceEndpoint endpoint in serviceDescription.Endpoints)
            {
                foreach (OperationDescription od in endpoint.Contract.Operations)
                {
                    WebGetAttribute get = od.Behaviors.Find<WebGetAttribute>();
                    WebInvokeAttribute invoke = od.Behaviors.Find<WebInvokeAttribute>();
                    if (get != null || invoke != null)
                    {
                        // WebGet means GET; otherwise the WebInvoke method is used, or POST when
                        // it has none. Operations with neither attribute are not recorded, so
                        // requests meant for them count as unmatched.
                        _operations.Add(Tuple.Create(endpoint.Address.Uri, get != null ? "GET" : invoke.Method ?? "POST",
                            new UriTemplate(get != null ? get.UriTemplate : invoke.UriTemplate)));
                    }
                }
            }
            foreach (ChannelDispatcher cd in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher ed in cd.Endpoints)
                {
                    // The same instance, with its one list of operations, inspects the messages of
                    // every endpoint.
                    ed.DispatchRuntime.MessageInspectors.Add(this);
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        /// <summary>
        /// Counts only path variables; query variables are not counted. For example,
        /// "{session}/filters" gives 1, "{session}/{job}" gives 2, and an operation with no
        /// template gives 0.
        /// </summary>
        static int PathVariables(OperationDescription od)
        {
            WebGetAttribute get = od.Behaviors.Find<WebGetAttribute>();
            WebInvokeAttribute invoke = od.Behaviors.Find<WebInvokeAttribute>();
            string template = get != null ? get.UriTemplate : invoke != null ? invoke.UriTemplate : null;
            return template == null ? 0 : new UriTemplate(template).PathSegmentVariableNames.Count;
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            HttpRequestMessageProperty httpRequest = request.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
            Uri to = request.Headers.To;
            // A non-HTTP message or one without a To address gets null state, and BeforeSendReply
            // then leaves its reply alone.
            if (httpRequest == null || to == null)
                return null;
            // Matched by path, whatever host name the caller used, against the templates of the
            // endpoint with the longest address under which the path lies.
            Uri endpoint = _operations.Select(o => o.Item1).Where(u => IsUnder(to, u)).OrderByDescending(u => u.AbsolutePath.Length).FirstOrDefault();
            bool urlMatched = _operations.Any(o => o.Item1 == endpoint && o.Item2.Equals(httpRequest.Method, StringComparison.OrdinalIgnoreCase)
                && o.Item3.Match(endpoint, new Uri(endpoint, to.PathAndQuery)) != null);
            // The request travels with the flag so BeforeSendReply can read its HTTP headers.
            return new KeyValuePair<Message, bool>(request, urlMatched);
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            // Covers null state from AfterReceiveRequest and operations that send no reply.
            if (!(correlationState is KeyValuePair<Message, bool>) || reply == null)
                return;
            KeyValuePair<Message, bool> state = (KeyValuePair<Message, bool>)correlationState;
            HttpRequestMessageProperty httpRequest = (HttpRequestMessageProperty)state.Key.Properties[HttpRequestMessageProperty.Name];

            // Ensures the response property exists before the status or headers are set on it.
            if (!reply.Properties.ContainsKey(HttpResponseMessageProperty.Name))
            {
                reply.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty());
            }
            HttpResponseMessageProperty httpResponseProperties = (HttpResponseMessageProperty)reply.Properties[HttpResponseMessageProperty.Name];
            // An unmatched URL gets no CORS header either.
            if (!state.Value)
            {
                httpResponseProperties.StatusCode = HttpStatusCode.NotFound;
                httpResponseProperties.SuppressEntityBody = true;
                return;
            }

            string origin = httpRequest.Headers["Origin"];
            // Without an allowed Origin, the reply is sent without the allow header, so the
            // browser keeps cross-origin pages from reading it.
            if (!IsAllowedOrigin(origin))
                return;

            if (httpRequest.Method.Equals("OPTIONS", StringComparison.InvariantCultureIgnoreCase))
            {
                // The whole reply is replaced. Its response property is read again from the new
                // message so the allow header is added to what is actually sent.
                reply = CorsBehavior.HandleCorsOptionsRequest(state.Key);
                httpResponseProperties = (HttpResponseMessageProperty)reply.Properties[HttpResponseMessageProperty.Name];
            }
            // Echoes the caller's exact origin rather than a wildcard.
            httpResponseProperties.Headers.Add("Access-Control-Allow-Origin", origin);
        }

        static bool IsUnder(Uri uri, Uri address)
        {
            // The trailing slash on both sides keeps "/scan" from covering "/scanner". For
            // example, "/scan/abc/" starts with "/scan/", but "/scanner/" does not.
            return (uri.AbsolutePath.TrimEnd('/') + "/").StartsWith(address.AbsolutePath.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsAllowedOrigin(string origin)
        {
            if (string.IsNullOrEmpty(origin))
                return false;
            if (_allowFileUrl && (origin == "null" || origin.StartsWith("file://", StringComparison.OrdinalIgnoreCase)))
                return true;
            // A listed origin must match exactly apart from case and a trailing slash; ports and
            // subdomains are not widened.
            return _allowedOrigins.Contains(origin.TrimEnd('/'), StringComparer.OrdinalIgnoreCase);
        }
    }
}
