using System.Diagnostics;

namespace Renrilio.Torravo.WebToolkit
{
    /// <summary>
    /// The toolkit's trace source (WebToolkit.WebToolkitTracer) under its bare name, for the classes
    /// outside WebToolkit.
    /// </summary>
    internal static class WebToolkitTracer
    {
        internal static void TraceEvent(TraceEventType eventType, int id, string message)
        {
            WebToolkit.WebToolkitTracer.TraceEvent(eventType, id, message);
        }

        internal static void TraceInformation(string format, params object[] args)
        {
            WebToolkit.WebToolkitTracer.TraceInformation(format, args);
        }
    }
}
