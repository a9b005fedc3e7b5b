using System;
using System.ComponentModel;
using System.Diagnostics;
using Renrilio.Torravo.WebCaptureInterfaces.Event;

namespace Renrilio.Torravo.WebCaptureService
{
   /// <summary>
   /// The local Windows group whose members may use the service from another machine, and
   /// whether such a user may hold several sessions at once.
   /// </summary>
   static class RemoteUsersManager
   {
      /// <summary>
      /// Name of the remote users group, or null when remote use is not configured.
      /// </summary>
      public static string GroupName { get; private set; }

      /// <summary>
      /// When set, a remote user gets a new host for each session instead of sharing one.
      /// </summary>
      public static bool IsMultisessionEnabled { get; set; }

      /// <summary>
      /// Creates the local group unless it exists. Local groups are a Windows feature; elsewhere
      /// this is traced and only the name is kept.
      /// </summary>
      public static void CreateRemoteUsersGroup(string name)
      {
         GroupName = name;
         if (Environment.OSVersion.Platform != PlatformID.Win32NT)
         {
            Program.WebScanServiceTracer.TraceEvent(TraceEventType.Warning, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
               "Local groups are not available on this system; group {0} was not created.", name);
            return;
         }
         try
         {
            // net.exe answers 2 when the group already exists.
            using (Process net = Process.Start(new ProcessStartInfo("net.exe", string.Format("localgroup \"{0}\" /add", name)) { UseShellExecute = false, CreateNoWindow = true }))
            {
               net.WaitForExit();
               Program.WebScanServiceTracer.TraceEvent(TraceEventType.Information, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
                  "net localgroup {0} /add returns {1}", name, net.ExitCode);
            }
         }
         catch (Win32Exception ex)
         {
            Program.WebScanServiceTracer.TraceEvent(TraceEventType.Error, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, ex.ToString());
         }
      }
   }
}
