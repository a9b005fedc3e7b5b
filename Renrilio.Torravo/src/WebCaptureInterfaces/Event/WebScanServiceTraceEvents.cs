namespace Renrilio.Torravo.WebCaptureInterfaces.Event
{
	/// <summary>
	/// Event ids of the service's trace source.
	/// </summary>
	public enum WebScanServiceTraceEvents
	{
		WebScanServiceTracerEvent = 1
	}
}
