using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebCaptureInterfaces.Event;

namespace Renrilio.Torravo.WebCaptureService
{
   /// <summary>
   /// Firefox keeps its own certificate store in each profile, so the service root is added to it
   /// with the NSS certutil (beside the service on Windows, on the PATH elsewhere). Without that
   /// tool the stores are left as they are and this is traced.
   /// </summary>
   static class FirefoxSupport
   {
      /// <summary>
      /// Removes the root of the older issuer name from the Firefox profiles.
      /// </summary>
      public static void RemoveOldCertificate()
      {
         X509Certificate2 oldRoot = SSLSupportBase.LoadOldRootCertificate();
         if (oldRoot != null)
         {
            RunCertUtil(oldRoot, "-D -n \"{0}\" -d \"sql:{2}\"");
         }
      }

      /// <summary>
      /// Adds the service root to the Firefox profiles as trusted for TLS servers.
      /// </summary>
      public static void RegisterCertificate()
      {
         X509Certificate2 root = SSLSupportBase.LoadRootCertificate();
         if (root != null)
         {
            RunCertUtil(root, "-A -n \"{0}\" -t \"C,,\" -i \"{1}\" -d \"sql:{2}\"");
         }
      }

      private static void RunCertUtil(X509Certificate2 cert, string argsFormat)
      {
         string certUtil = Environment.OSVersion.Platform == PlatformID.Win32NT ?
            Path.Combine(Path.GetDirectoryName(typeof(FirefoxSupport).Assembly.Location), "certutil.exe") : "certutil";
         string certFile = Path.GetTempFileName();
         try
         {
            File.WriteAllBytes(certFile, cert.Export(X509ContentType.Cert));
            foreach (string profile in GetProfiles())
            {
               string args = string.Format(argsFormat, cert.GetNameInfo(X509NameType.SimpleName, false), certFile, profile);
               using (Process p = Process.Start(new ProcessStartInfo(certUtil, args) { UseShellExecute = false, CreateNoWindow = true }))
               {
                  p.WaitForExit();
                  Program.WebScanServiceTracer.TraceEvent(TraceEventType.Information, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
                     "certutil {0} returns {1}", args, p.ExitCode);
               }
            }
         }
         catch (Win32Exception ex)
         {
            Program.WebScanServiceTracer.TraceEvent(TraceEventType.Warning, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
               "NSS certutil is not available, the Firefox stores are left as they are: {0}", ex.Message);
         }
         finally
         {
            File.Delete(certFile);
         }
      }

      private static IEnumerable<string> GetProfiles()
      {
         string[] profileRoots =
         {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mozilla", "firefox")
         };
         return profileRoots.Where(Directory.Exists).SelectMany(Directory.GetDirectories)
            .Where(d => File.Exists(Path.Combine(d, "cert9.db")));
      }
   }
}
