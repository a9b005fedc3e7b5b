using System.Diagnostics;
using System.ServiceProcess;

namespace Renrilio.Torravo.WebCaptureService
{
   /// <summary>
   /// Entry point of the service executable.
   /// </summary>
   static class Program
   {
      /// <summary>
      /// Trace source of the service. Its listeners come from the "WebScanService" source of the
      /// .exe.config, which WTSHelper shares.
      /// </summary>
      public static readonly TraceSource WebScanServiceTracer = new TraceSource("WebScanService");

      static void Main()
      {
         ServiceBase.Run(new WindowsScanService());
      }
   }
}
