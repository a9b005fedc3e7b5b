/*
 * Adds or removes a loopback exemption for the Edge package by running CheckNetIsolation.exe, so
 * the browser app container can reach this service on localhost. EnableLoopback and
 * DisableLoopback only choose the switch and hand it to one shared helper. The helper waits for
 * the tool to end and traces its exit code. On systems other than Windows NT it only traces and
 * returns.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Renrilio.Torravo.WebCaptureInterfaces.Event;

namespace Renrilio.Torravo.WebCaptureService
{
   /// <summary>
   /// Lets the browser app container (Microsoft Edge) reach the service on localhost, through the
   /// Windows loopback exemption. That is a Windows feature; elsewhere the calls are traced and
   /// return.
   /// </summary>
   class LoopbackManager
   {
      private const string EdgePackage = "Microsoft.MicrosoftEdge_8wekyb3d8bbwe";
      private readonly TraceSource _tracer;

      public LoopbackManager(TraceSource tracer)
      {
         _tracer = tracer;
      }

      public void EnableLoopback()
      {
         RunCheckNetIsolation("-a");
      }

      public void DisableLoopback()
      {
         RunCheckNetIsolation("-d");
      }

      private void RunCheckNetIsolation(string option)
      {
         if (Environment.OSVersion.Platform != PlatformID.Win32NT)
         {
            _tracer.TraceEvent(TraceEventType.Information, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
               "Loopback exemption ({0}) is not available on this system.", option);
            return;
         }
         try
         {
            // The package switch is formatted into the argument line, and the tool runs without a
            // shell or window, so nothing is shown to the user.
            using (Process p = Process.Start(new ProcessStartInfo("CheckNetIsolation.exe", string.Format("LoopbackExempt {0} -n={1}", option, EdgePackage)) { UseShellExecute = false, CreateNoWindow = true }))
            {
               // ExitCode can only be read once the process has ended, so this call blocks the
               // caller until the tool finishes.
               p.WaitForExit();
               _tracer.TraceEvent(TraceEventType.Information, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
                  "CheckNetIsolation LoopbackExempt {0} returns {1}", option, p.ExitCode);
            }
         }
         catch (Win32Exception ex)
         {
            // Process.Start throws Win32Exception when the executable cannot be found or started;
            // that case is traced, not rethrown.
            _tracer.TraceEvent(TraceEventType.Error, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, ex.ToString());
         }
      }
   }
}
