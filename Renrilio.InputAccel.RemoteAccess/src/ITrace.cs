using System;

namespace Renrilio.InputAccel.RemoteAccess
{
    /// <summary>
    ///  Basic trace interface implemented by the processes
    /// </summary>
    internal interface ITrace
    {
        /// <summary>
        /// Write trace info
        /// </summary>
        void Trace(string message, params object[] messageParams);

        /// <summary>
        /// Same as Trace but publish the message (if publishing enabled)
        /// </summary>
        void TracePublish(string message, params object[] messageParams);

        /// <summary>
        /// Write trace info with supplied error information
        /// </summary>
        void Trace(Exception cause, string message, params object[] messageParams);

        /// <summary>
        /// Publish and trace info with supplied error information
        /// </summary>
        void TracePublish(Exception cause, string message, params object[] messageParams);

        /// <summary>
        /// Write trace with explicit connection id, elapse time and error info
        /// </summary>
        void Trace(int connectionId, long elapse, string extraInfo, Exception cause, string message,
            params object[] messageParams);

        /// <summary>
        /// Publish and write trace with explicit connection id, elapse time and error info
        /// </summary>
        void TracePublish(int connectionId, long elapse, string extraInfo, Exception cause, string message,
            params object[] messageParams);
    }


    /// <summary>
    /// Receives each trace line, with flags telling whether it was published or carries an error.
    /// </summary>
    internal interface ITraceListener
    {
        /// <summary>
        /// Publish is true for the TracePublish overloads; errorTrace marks traces with a cause.
        /// </summary>
        void OnTrace(string message, bool publish, bool errorTrace);
    }


    /// <summary>
    /// Output sink for trace text.
    /// </summary>
    internal interface ITraceProvider
    {
        /// <summary>
        /// Takes the timestamp from the caller so all sinks share one time.
        /// </summary>
        void Trace(DateTime now, string message);

        void Write(string message);
    }
}
