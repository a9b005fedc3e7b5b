/*
 * Formats trace lines and forwards them to a trace provider through a static Tracer that the
 * library calls. A static field initializer creates an adapter with no provider, so Tracer is
 * never null but discards messages until an adapter with a provider is constructed. The first such
 * adapter becomes the global tracer, and later ones do not replace it. Each trace call builds one
 * line containing time, thread id, connection id, elapsed time, the formatted message, extra info
 * and any exception. A published trace also goes to the listener.
 */
#region Using directives

using System;
using System.Text;
using System.Threading;
using System.Globalization;

#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    internal sealed class TraceAdapter : ITrace
    {
        public TraceAdapter(ITraceProvider traceProvider) :
            this(traceProvider, null)
        {
        }

        /// <summary>
        /// Stores the provider and listener even when this instance does not become the global
        /// tracer. Such an instance still traces through its own provider when called through
        /// ITrace.
        /// </summary>
        public TraceAdapter(ITraceProvider traceProvider, ITraceListener listener)
        {
            _traceProvider = traceProvider;
            _listener = listener;
            if (_globalTracer != null && _globalTracer._traceProvider != null)
            {
                return;
            }
            _globalTracer = this;
        }


        public static ITrace Tracer
        {
            get
            {
                return _globalTracer;
            }
        }

        /// <summary>
        /// True while the global tracer has no provider, meaning every trace call is discarded.
        /// </summary>
        public static bool IsEmpty
        {
            get
            {
                return _globalTracer._traceProvider == null;
            }
        }

        /// <summary>
        /// The six ITrace methods differ only in the publish flag and the optional fields they
        /// pass. Connection id and elapsed time default to 0.
        /// </summary>
        void ITrace.Trace(string message, params object[] messageParams)
        {
            TraceImpl(false, 0, 0, null, null, message, messageParams);
        }

        void ITrace.TracePublish(string message, params object[] messageParams)
        {
            TraceImpl(true, 0, 0, null, null, message, messageParams);
        }

        void ITrace.Trace(Exception cause, string message, params object[] messageParams)
        {
            TraceImpl(false, 0, 0, null, cause, message, messageParams);
        }

        void ITrace.TracePublish(Exception cause, string message, params object[] messageParams)
        {
            TraceImpl(true, 0, 0, null, cause, message, messageParams);
        }

        void ITrace.Trace(int connectionId, long elapse, string extraInfo, Exception cause, string message, params object[] messageParams)
        {
            TraceImpl(false, connectionId, elapse, extraInfo, cause, message, messageParams);
        }

        void ITrace.TracePublish(int connectionId, long elapse, string extraInfo, Exception cause, string message, params object[] messageParams)
        {
            TraceImpl(true, connectionId, elapse, extraInfo, cause, message, messageParams);
        }

        /// <summary>
        /// Example: 14:05:09 and 7 ms on thread 12, connection 3, 250 ms elapsed gives "14:05:09.7
        /// Tid=12,Conn=3,ElapseMs=250,&lt;message&gt;". Milliseconds are not zero-padded, so 7 ms
        /// prints as ".7".
        /// </summary>
        private static string BuildMsg(
            DateTime dt, int connId, long elapse, string extraInfo, Exception er, string msg, params object[] msgParams)
        {
            StringBuilder sb = new StringBuilder(4000);
            sb.Append(dt.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            sb.Append("." + dt.Millisecond +
                " Tid=" + Thread.CurrentThread.ManagedThreadId + ",Conn=" + connId + ",ElapseMs=" + elapse);
            if (msg != null)
            {
                if (msgParams != null)
                {
                    // If the braces do not match the parameters, String.Format throws, and the
                    // message is logged unformatted instead of failing the trace.
                    try
                    {
                        msg = String.Format(CultureInfo.InvariantCulture, msg, msgParams);
                    }
                    catch (System.Exception)
                    {
                    }
                }
                sb.AppendLine("," + msg);
            }
            if (extraInfo != null && extraInfo.Length > 0)
            {
                sb.AppendLine(extraInfo);
            }
            // For an exception, both its own stack trace and the current call stack are written.
            // The current stack shows where the trace call was made.
            if (er != null)
            {
                sb.AppendLine(er.ToString());
                sb.AppendLine("Environment stacktrace....");
                sb.AppendLine(Environment.StackTrace);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the provider once into a local, and a null provider makes the call do nothing.
        /// Every exception from formatting, the provider or the listener is swallowed, so a trace
        /// call does not throw to its caller. The listener hears only published traces, with a flag
        /// saying whether an exception was attached.
        /// </summary>
        private void TraceImpl(
            bool publish, int connectionId, long elapse, string extraInfo, Exception cause, string message, params object[] messageParams)
        {
            ITraceProvider log = _traceProvider;
            if (log == null)
            {
                return;
            }
            try
            {
                DateTime now = DateTime.Now;
                string composedString = BuildMsg(now, connectionId, elapse, extraInfo, cause, message, messageParams);
                log.Trace(now, composedString);
                if (_listener != null && publish)
                {
                    _listener.OnTrace(composedString, publish, cause != null);
                }
            }
            catch (Exception)
            {
            }
        }

        //================================ Instance data
        private static TraceAdapter _globalTracer = new TraceAdapter(null);
        private ITraceProvider _traceProvider;
        private ITraceListener _listener;
    }
}
