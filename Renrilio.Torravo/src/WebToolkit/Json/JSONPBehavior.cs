/*
 * Adds JSONP support to a WCF web operation through an attribute. Placing JSONPBehavior on an
 * operation makes ApplyDispatchBehavior swap the dispatcher's invoker for a JSONPInvoker. That
 * invoker runs the real operation and then looks up the query parameter whose name is Callback. If
 * that parameter has a value, the invoker stores it in a JSONPMessageProperty on the outgoing
 * message and sets the reply content type to application/javascript.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace Renrilio.Torravo.WebToolkit.Json {
	[System.AttributeUsage(AttributeTargets.Method)]
	public class JSONPBehavior : Attribute, IOperationBehavior {
		public string Callback { get; set; }
		/// <summary>
		/// With the default empty name, the lookup in Invoke normally finds no query value, so
		/// replies stay plain JSON until Callback is set, as IAuthenticatedScanService does with
		/// method.
		/// </summary>
		public JSONPBehavior() {
			Callback = "";
		}

		/// <summary>
		/// Only the dispatcher side is changed; the binding, client and validation hooks below are
		/// empty.
		/// </summary>
		public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation) {
			dispatchOperation.Invoker = new JSONPInvoker(dispatchOperation.Invoker, Callback);
		}

		public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) { }
		public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) { }
		public void Validate(OperationDescription operationDescription) { }

		/// <summary>
		/// After the call, puts the callback named in the query string on the reply for JSONPEncoder
		/// to wrap the JSON in. (Mono's WCF calls no parameter inspectors, so this wraps the invoker.)
		/// </summary>
		private class JSONPInvoker : IOperationInvoker {
			private readonly IOperationInvoker _inner;
			private readonly string _callback;

			public JSONPInvoker(IOperationInvoker inner, string callback) {
				_inner = inner;
				_callback = callback;
			}

			public bool IsSynchronous { get { return _inner.IsSynchronous; } }
			public object[] AllocateInputs() { return _inner.AllocateInputs(); }

			public object Invoke(object instance, object[] inputs, out object[] outputs) {
				// The inner call runs first, so the callback name is read only after the operation
				// returns. If the operation throws, neither the property nor the content type is
				// set.
				object result = _inner.Invoke(instance, inputs, out outputs);
				// For example, with Callback set to method and a request ending in ?method=cb,
				// method here is cb, and the message property carries cb.
				string method = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters[_callback];
				if (!string.IsNullOrEmpty(method)) {
					OperationContext.Current.OutgoingMessageProperties[JSONPMessageProperty.Name] = new JSONPMessageProperty { MethodName = method };
					WebOperationContext.Current.OutgoingResponse.ContentType = "application/javascript";
				}
				return result;
			}

			/// <summary>
			/// The asynchronous pair forwards to the inner invoker without setting the JSONP
			/// property. Which path the dispatcher takes follows IsSynchronous, which is forwarded
			/// from the inner invoker as well.
			/// </summary>
			public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) {
				return _inner.InvokeBegin(instance, inputs, callback, state);
			}

			public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) {
				return _inner.InvokeEnd(instance, out outputs, result);
			}
		}
	}
}
