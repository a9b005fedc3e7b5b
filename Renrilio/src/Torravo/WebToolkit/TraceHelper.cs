using System.Diagnostics;

namespace Renrilio.Torravo.WebToolkit
{
    /// <summary>
    /// Defines extension methods for the TraceSource class
    /// </summary>
    public static class TraceHelper
    {
        /// <summary>
        /// Extension method on TraceSource that properly formats trace messages to include the current user and the message
        /// Example: TracerFootprint.TraceEvent(TraceEventType.Information, Thread.CurrentPrincipal.Identity.Name, 100, string.Format("Web transaction has completed in {0} ms", duration));
        /// </summary>
        /// <param name="tracer">TraceSource instance</param>
        /// <param name="eventType">Trace event type</param>
        /// <param name="userSid">Current user name</param>
        /// <param name="id">Error ID</param>
        /// <param name="message">Message</param>
        public static void TraceEvent(this TraceSource tracer, TraceEventType eventType, string userSid, int id, string message)
        {
            // Produces "<userSid> -- <message>", for example "S-1-5-21 -- done" for userSid
            // "S-1-5-21" and message "done".
            tracer.TraceEvent(eventType, id, string.Format("{0} -- {1}", userSid, message));
        }
    }
}
