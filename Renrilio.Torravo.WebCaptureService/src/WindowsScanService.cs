/*
 * Runs a Windows service that hosts a local JSON web service over HTTP and, when service
 * certificates are available, over HTTPS, each on the first port from a fixed list that it can
 * open. OnStart merges command-line options into the saved host configuration and copies the
 * settings into fields. It then starts a worker thread that opens the hosts, enables a five-second
 * host-check timer and signals a start event. The worker blocks on a stop event until OnStop or
 * OnShutdown tear down the timer, loopback and WebToolkit hosts, set the event and join the
 * thread, whose finally block closes the hosts.
 */
using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebCaptureInterfaces.Event;
using Renrilio.Torravo.WebToolkit.Json;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Xml.Linq;
using Timer = System.Timers.Timer;

namespace Renrilio.Torravo.WebCaptureService
{
   public class WindowsScanService : ServiceBase
   {

      #region private data

      /// <summary>
      /// Candidate ports are tried left to right, and the first that opens is used. For example, if
      /// 49732 is taken, HTTP listens on 49733.
      /// </summary>
      private static readonly ushort[] _httpPortNumbers = new ushort[] { 49732, 49733, 49734 };
      private static readonly ushort[] _httpsPortNumbers = new ushort[] { 49735, 49736, 49737 };
      private Thread _webServiceThreadWorker;
      /// <summary>
      /// Set by the worker once the hosts are opened, so that OnStart can return.
      /// </summary>
      private EventWaitHandle _startWebServiceEvent;
      /// <summary>
      /// Set by StopService; the worker blocks on it for the whole service lifetime.
      /// </summary>
      private EventWaitHandle _stopWebServiceEvent;
      private Timer _timer;
      private bool _testMode;
      /// <summary>
      /// Stays null unless the configuration names a remote users group; it is passed to
      /// IPBlockerBehavior for every host.
      /// </summary>
      private string _remoteAccessGroup;
      private string _corsWhiteList;
      private bool _corsAllowFileURL;
      /// <summary>
      /// Defaults to true and keeps that value if CheckArguments fails before reading the
      /// configuration.
      /// </summary>
      private bool _firefoxEnabled = true;

      #region SSL Support

      /// <summary>
      /// The SSLSupport imports load lazily on their first call, so only the library matching the
      /// process bitness, which is checked with Environment.Is64BitProcess before each call, is
      /// ever loaded.
      /// </summary>
      [DllImport("SSLSupport.dll", EntryPoint = "CreateSSLSupportLog", CallingConvention = CallingConvention.StdCall)]
      static extern void CreateSSLSupportLog([MarshalAs(UnmanagedType.LPWStr)] string fileName);

      [DllImport("SSLSupport.dll", EntryPoint = "EndSSLSupportLog", CallingConvention = CallingConvention.StdCall)]
      static extern void EndSSLSupportLog();

      [DllImport("SSLSupportz.dll", EntryPoint = "CreateSSLSupportLog", CallingConvention = CallingConvention.StdCall)]
      static extern void CreateSSLSupportLog64([MarshalAs(UnmanagedType.LPWStr)] string fileName);

      [DllImport("SSLSupportz.dll", EntryPoint = "EndSSLSupportLog", CallingConvention = CallingConvention.StdCall)]
      static extern void EndSSLSupportLog64();
      
      #endregion

      #endregion

      #region constructors

      /// <summary>
      /// The System.Timers.Timer starts disabled; the worker enables it only after the hosts are
      /// open.
      /// </summary>
      public WindowsScanService()
      {
         InitializeComponent();

         _timer = new Timer(5000.0);
         _timer.Elapsed += _timer_Elapsed;

         CanPauseAndContinue = false;
         CanShutdown = true;
         CanStop = true;
      }
      #endregion

      #region static Methods
      
      /// <summary>
      /// Builds an encoder plus transport binding, with the transport element last as WCF requires.
      /// The message limit is 350 MiB in a 64-bit process (350 × 1,048,576 = 367,001,600) and 150
      /// MiB otherwise. Negotiate authentication is used when authRequired is true, and anonymous
      /// access otherwise.
      /// </summary>
      protected static CustomBinding GetJSONBinding<T>(bool authRequired = false)
          where T : HttpTransportBindingElement, new()
      {
         long maxMessageSize = Environment.Is64BitProcess ? 367001600L : 157286400L;

         T transport = new T();
         transport.AuthenticationScheme = authRequired ? AuthenticationSchemes.Negotiate : AuthenticationSchemes.Anonymous;
         transport.ManualAddressing = true;
         transport.MaxReceivedMessageSize = maxMessageSize;
         
         return new CustomBinding(new JSONPBindingElement(), transport);
      }

      #endregion
      
      #region ServiceBase methods

      // called automatically when the service starts
      protected override void OnStart(string[] args)
      {
         try
         {
            Program.WebScanServiceTracer.TraceEvent(
               TraceEventType.Information,
               (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
               "StartService is called");

            AssemblyName asmName = typeof(WindowsScanService).Assembly.GetName();
            Program.WebScanServiceTracer.TraceEvent(
               TraceEventType.Verbose,
               (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
               string.Format("The version of the {0} is: {1}", asmName.Name, asmName.Version));

            // Must run before the worker starts, because the worker reads the fields that this
            // call sets.
            CheckArguments(args);
            // Both events are created before the thread starts, because the thread signals and
            // waits on them.
            _startWebServiceEvent = new ManualResetEvent(false);
            _stopWebServiceEvent = new ManualResetEvent(false);
            _webServiceThreadWorker = new Thread(this.WebServiceThread);
            _webServiceThreadWorker.Start();

            int timeout = GetTimeoutForStartServiceEvent();
            Program.WebScanServiceTracer.TraceEvent(
               TraceEventType.Information,
               (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
               "Timeout for OnStart=" + timeout.ToString());
            // A timeout of -1 waits without limit. After a finite timeout, OnStart returns even if
            // the worker has not yet signalled.
            _startWebServiceEvent.WaitOne(timeout);
         }
         catch (Exception ex)
         {
            Program.WebScanServiceTracer.TraceEvent(
               TraceEventType.Error,
               (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
               ex.ToString());

            // Rethrown so the service control manager sees the start as failed.
            throw;
         }
      }

      protected override void OnStop()
      {
         StopService();
      }


      protected override void OnShutdown()
      {
         StopService();
      }

      #endregion ServiceBase methods

      #region private methods

      /// <summary>
      /// Any exception is logged and swallowed, so the service still starts; fields assigned before
      /// the failure keep their new values, and later ones keep their defaults.
      /// </summary>
      private void CheckArguments(string[] args)
      {
         Program.WebScanServiceTracer.TraceEvent(
            TraceEventType.Information,
            (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
            "Arguments for service: [" + string.Join(" ", args) + "]");

         try
         {
            CommandLineArgs clargs = new CommandLineArgs(args);
            _testMode = clargs.TestMode;
            Exception exc;
            // A missing file is logged by its message alone, while any other load error is logged
            // with its full details.
            HostConfiguration config = HostConfiguration.LoadFromFile(HostConfiguration.GetConfigurationFilePath(), out exc);
            if (exc != null)
            {
               Program.WebScanServiceTracer.TraceEvent(TraceEventType.Warning,
                  (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
                  exc.GetType() == typeof(FileNotFoundException) ? exc.Message : exc.ToString());
            }

            // Each command-line option overrides the file only when given: a null UpdateEnabled
            // keeps the stored value, and an empty UpdateUrl keeps the stored URL.
            config.Enabled = clargs.UpdateEnabled != null ? (bool)clargs.UpdateEnabled : config.Enabled;
            config.Url = string.IsNullOrEmpty(clargs.UpdateUrl) ? config.Url : clargs.UpdateUrl;
            config.AllowCustomUrl = clargs.AllowCustomUpdateUrl != null ? (bool)clargs.AllowCustomUpdateUrl : config.AllowCustomUrl;
            config.RemoteUsersGroup = string.IsNullOrEmpty(clargs.RemoteUsersGroup) ? config.RemoteUsersGroup : clargs.RemoteUsersGroup;
            config.MultisessionEnabled = clargs.MultisessionEnabled != null ? (bool)clargs.MultisessionEnabled : config.MultisessionEnabled;

            // The merged values are written back, so overrides persist into later starts that pass
            // no arguments.
            config.SaveToFile(HostConfiguration.GetConfigurationFilePath());
            // The group is created and multisession mode is applied only when a group name is
            // configured.
            if (!string.IsNullOrEmpty(config.RemoteUsersGroup))
            {
               _remoteAccessGroup = config.RemoteUsersGroup;
               Program.WebScanServiceTracer.TraceEvent(TraceEventType.Information,
                  (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
                  String.Format("Creating remote users group: {0}", config.RemoteUsersGroup));
               RemoteUsersManager.CreateRemoteUsersGroup(config.RemoteUsersGroup);

               Program.WebScanServiceTracer.TraceEvent(TraceEventType.Information,
                  (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
                  String.Format("Remote connection allows multisession mode: {0}", config.MultisessionEnabled));
               RemoteUsersManager.IsMultisessionEnabled = config.MultisessionEnabled;
            }
            _corsWhiteList = config.AllowedOrigins;
            _corsAllowFileURL = config.AllowFileURL;
            _firefoxEnabled = config.FirefoxSupportEnabled;
         }
         catch (Exception ex)
         {
            Program.WebScanServiceTracer.TraceEvent(
               TraceEventType.Error,
               (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
               ex.ToString());
         }
      }

      /// <summary>
      /// Asks the service control manager for 50 seconds more time, then tears down in order. The
      /// timer is disabled before the hosts are killed, so that CheckHostState does not act on
      /// them. The stop event is set only after that, and the join waits without limit for the
      /// worker's finally block to close the service hosts.
      /// </summary>
      private void StopService()
      {
         Program.WebScanServiceTracer.TraceEvent(
            TraceEventType.Information,
            (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
            "StopService is called");

         RequestAdditionalTime(50000);
         // Let's disable the timer, first.
         _timer.Enabled = false;
         // Undoes the EnableLoopback call made at the start of WebServiceThread.
         new LoopbackManager(Program.WebScanServiceTracer).DisableLoopback();
         // Stopping all WebToolkit Host processes
         WebToolkitManager.Instance.KillHosts();
         
         _stopWebServiceEvent.Set();
         // Wait for the thread to end
         _webServiceThreadWorker.Join();
      }

      /// <summary>
      /// Returns -1, an unlimited wait, on Windows major version 6 or later, and also when the
      /// HTTPFilter service is running or cannot be queried. It returns 5000 ms only on an older
      /// system where that service exists but is not running.
      /// </summary>
      private int GetTimeoutForStartServiceEvent()
      {
         // compare version of Windows with version 6.0 to determine should method
         // wait till signal StartService
         // Starting with version 6.0 the check is not performed
         int timeout = -1;
         if (Environment.OSVersion.Version.Major < 6)
         {
            try
            {
               ServiceController httpService = new ServiceController("HTTPFilter");
               if (httpService.Status != ServiceControllerStatus.Running)
               {
                  timeout = 5000;
               }
            }
            catch (InvalidOperationException ex)
            {
               Program.WebScanServiceTracer.TraceEvent(
                  TraceEventType.Error,
                  (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
                  ex.ToString());
            }
         }

         return timeout;
      }

      /// <summary>
      /// Returns the opened host, or null after every port has failed with
      /// AddressAlreadyInUseException. Any other exception from opening reaches WebServiceThread.
      /// </summary>
      private _ServiceHost GetServiceHost(ushort[] portNumbers)
      {
         UriBuilder baseAddressBuilder = new UriBuilder();
         baseAddressBuilder.Scheme = "http";
         baseAddressBuilder.Host = "localhost";
         bool isHostCreated = false;

         _ServiceHost host = null;
         // NOTE: It is discovered that if HTTP -service can't be open first hosting attempt,
         // it will cause problems. Therefore we need to try new hosting attempt, it does not work
         // with the same ServiceHost object in later attempt.
         for (int i = 0; i < portNumbers.Length && !isHostCreated; i++)
         {
            // The UriBuilder is reused, so only the port changes between attempts.
            baseAddressBuilder.Port = portNumbers[i];
            try
            {
               host = CreateServiceHost(baseAddressBuilder.Uri);
               // The port is stored so that the host records which port it owns.
               host.Port = portNumbers[i];
               host.Open();
               isHostCreated = true;
            }
            catch (AddressAlreadyInUseException)
            {
               host.Abort();
            }
         }
         if (!isHostCreated)
         {
            Program.WebScanServiceTracer.TraceEvent(
               TraceEventType.Error,
               (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
               "Could not start HTTP service host.");
            return null;
         }
         else
            return host;
      }

      /// <summary>
      /// Each port is first bound to the certificate; a port whose registration fails is skipped.
      /// The finally block removes the binding from any port whose host did not open, so only the
      /// returned host's port stays registered.
      /// </summary>
      private _ServiceHost GetSSLServiceHost(ushort[] portNumbers, X509Certificate cert)
      {
         UriBuilder baseAddressBuilder = new UriBuilder();
         baseAddressBuilder.Scheme = "https";
         baseAddressBuilder.Host = "localhost";
         bool isHostCreated = false;

         _ServiceHost host = null;
         // NOTE: It is discovered that if HTTP -service can't be open first hosting attempt,
         // it will cause problems. Therefore we need to try new hosting attempt, it does not work
         // with the same ServiceHost object in later attempt.
         for (int i = 0; i < portNumbers.Length && !isHostCreated; i++)
         {
            baseAddressBuilder.Port = portNumbers[i];
            if (SSLSupport.RegisterSSLPort(portNumbers[i], cert))
            {
               try
               {
                  host = CreateServiceHost(baseAddressBuilder.Uri, true);
                  // WebServiceThread later reads this value to unregister the SSL port when
                  // shutting down.
                  host.Port = portNumbers[i];
                  host.Open();
                  isHostCreated = true;
               }
               catch (AddressAlreadyInUseException)
               {
                  host.Abort();
               }
               catch (CommunicationException ex)
               {
                  Program.WebScanServiceTracer.TraceEvent(
                    TraceEventType.Error,
                    (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
                    ex.ToString());
                  // Any other communication failure stops the search, so the remaining ports are
                  // not tried and null is returned.
                  break;
               }
               finally
               {
                  if (!isHostCreated)
                  {
                     SSLSupport.UnRegisterSSLPort(portNumbers[i]);
                  }
               }
            }
         }
         if (!isHostCreated)
         {
            Program.WebScanServiceTracer.TraceEvent(
               TraceEventType.Error,
               (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
               "Could not start HTTPS service host.");
            return null;
         }
         else
            return host;
      }

      /// <summary>
      /// Creates three endpoints: the v1 and v2 JSON endpoints on an anonymous binding, and
      /// scanservice/v2/auth on a Negotiate binding. Every endpoint shares the host-wide behaviors
      /// for IP blocking, no-cache and CORS, which use the fields set by CheckArguments.
      /// </summary>
      private _ServiceHost CreateServiceHost(Uri baseAddress, bool ssl = false)
      {
         _ServiceHost host = new _ServiceHost(typeof(WebScanServiceHost), baseAddress) { TestMode = _testMode };
         CustomBinding binding;
         // add endpoints for the JSON web service
         binding = ssl ? GetJSONBinding<HttpsTransportBindingElement>() : GetJSONBinding<HttpTransportBindingElement>();
         // Both versions listen at the base address, as one listener: Mono hands every request
         // of a port to its first listener.
         host.AddServiceEndpoint(typeof(IScanServiceJson), binding, "scanservice/v1", baseAddress)
             .Behaviors.Add(new WebHttpBehavior());
         host.AddServiceEndpoint(typeof(IScanServiceJson), binding, "scanservice/v2", baseAddress)
            .Behaviors.Add(new WebHttpBehavior());

         // add authenticated endpoint for Remote ScanEngine 
         CustomBinding bindingWithAuthentication;
         // A separate binding is built because authentication is fixed per transport element.
         bindingWithAuthentication = ssl ? GetJSONBinding<HttpsTransportBindingElement>(true) : GetJSONBinding<HttpTransportBindingElement>(true);
         host.AddServiceEndpoint(typeof(IAuthenticatedScanService), bindingWithAuthentication, "scanservice/v2/auth")
             .Behaviors.Add(new WebHttpBehavior());

         host.Description.Behaviors.Add(new IPBlockerBehavior(_remoteAccessGroup));
         host.Description.Behaviors.Add(new NoCacheBehavior());
         host.Description.Behaviors.Add(new IncorrectUrlAndCorsBehavior(_corsWhiteList, _corsAllowFileURL));

         Program.WebScanServiceTracer.TraceEvent(TraceEventType.Verbose,
            (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
            string.Format("ServiceHost with baseAddress = '{0}' was created", baseAddress));

         return host;
      }

      /// <summary>
      /// Owns the whole host lifetime. HTTP is opened first. HTTPS is attempted only when old
      /// service certificates are removed and current ones are obtained, and Firefox certificate
      /// registration happens only when the HTTPS host actually opened and Firefox support is
      /// enabled. The start event is set after the timer is enabled.
      /// </summary>
      private void WebServiceThread()
      {
         _ServiceHost serviceHost = null;
         _ServiceHost sslServiceHost = null;
         try
         {
            // HTTP support
            // Loopback is enabled before any host opens and disabled again in StopService.
            new LoopbackManager(Program.WebScanServiceTracer).EnableLoopback();
            serviceHost = GetServiceHost(_httpPortNumbers);
            // End of HTTP

            // HTTPS support
            X509Certificate2 rootCertificate, endEntityCertificate;
            try
            {   
               // A malformed config file only prevents the SSL support log; HTTPS setup continues.
               EnableSSLSupportLog();
            }
            catch (System.Xml.XmlException ex)
            {
               Program.WebScanServiceTracer.TraceEvent(
                  TraceEventType.Information,
                  (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent,
                  String.Format("Error loading config file, SSLSupport log could not be configured: {0}", ex.ToString()));

            }
            if (SSLSupport.RemoveOldServiceCertificates() && SSLSupport.GetServiceCertificates(out rootCertificate, out endEntityCertificate))
            {
               sslServiceHost = GetSSLServiceHost(_httpsPortNumbers, endEntityCertificate);
               if (sslServiceHost != null && _firefoxEnabled)
               {
                  FirefoxSupport.RemoveOldCertificate();
                  FirefoxSupport.RegisterCertificate();
               }
            }
            // Called whether or not a log was created.
            if (Environment.Is64BitProcess)
               EndSSLSupportLog64();
            else
               EndSSLSupportLog();
            // End of HTTPS
            _timer.Enabled = true;
            _startWebServiceEvent.Set();

            // Blocks here until StopService sets the stop event.
            _stopWebServiceEvent.WaitOne();
         }
         catch (Exception ex)
         {
            Program.WebScanServiceTracer.TraceEvent(
               TraceEventType.Error,
               (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, ex.ToString());
            throw;
         }
         finally
         {
            if (serviceHost != null)
               serviceHost.Close();
            if (sslServiceHost != null)
            {
               // unregister SSL port
               SSLSupport.UnRegisterSSLPort(sslServiceHost.Port);
               sslServiceHost.Close();
            }
         }
      }

      /// <summary>
      /// Adds the bound port and the test-mode flag to a ServiceHost; CreateServiceHost sets
      /// TestMode from _testMode.
      /// </summary>
      internal class _ServiceHost : ServiceHost
      {
         public _ServiceHost(Type serviceType, params Uri[] baseAddresses)
             : base(serviceType, baseAddresses)
         { }
         public ushort Port { get; set; }
         public bool TestMode { get; set; }
      }

      /// <summary>
      /// Looks up the first listener of the "WebScanService" trace source in sharedListeners, takes
      /// the directory of its initializeData path and starts the native SSL support log as
      /// SSLSupport.log there. For example, "C:\Logs\WebScan" gives "C:\Logs\SSLSupport.log".
      /// Nothing is started when the config file, the sources element, that source, its listeners or
      /// a shared listener of that name are absent, or when the path has no backslash.
      /// </summary>
      private void EnableSSLSupportLog()
      {
         //Load SSLSupport trace file From WebScanService.exe.config
         string configFile = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None).FilePath;
         if (!string.IsNullOrEmpty(configFile) && File.Exists(configFile))
         {
            XDocument doc = XDocument.Load(configFile);
            if (doc != null)
            {
               var sourcesElement = doc.Descendants("sources");
               if (sourcesElement.Any())
               {
                  // Only source elements whose name attribute is "WebScanService" are considered.
                  var sourceElements = sourcesElement.Descendants("source").Where(e => e.Attribute("name") != null && e.Attribute("name").Value == "WebScanService");
                  if (sourceElements.Any())
                  {
                     var addElements = sourceElements.Descendants("listeners").Descendants("add");
                     if (addElements.Any())
                     {
                        // Reads the name of the first listener add element; if that element has no
                        // name, the lookup stops here even when later ones have a name.
                        string scanServiceListenerName = addElements.Select(r => r.Attribute("name")).FirstOrDefault()?.Value;
                        if (scanServiceListenerName != null)
                        {
                           var sharedListenerElements = doc.Descendants("sharedListeners").Descendants("add").Where(e => e.Attribute("name") != null && e.Attribute("name").Value == scanServiceListenerName);
                           // Only the first matching shared listener's initializeData is used.
                           string fileNameWithoutExtension = sharedListenerElements.Select(r => r.Attribute("initializeData")).FirstOrDefault()?.Value;
                           if (fileNameWithoutExtension != null)
                           {
                              var indexOfSeparator = fileNameWithoutExtension.LastIndexOf("\\", StringComparison.InvariantCultureIgnoreCase);
                              if (indexOfSeparator != -1)
                              {
                                 // trace file path
                                 string traceFileName = fileNameWithoutExtension.Substring(0, indexOfSeparator);
                                 // trace file name
                                 traceFileName += "\\SSLSupport.log";
                                 // Chooses the import that matches the process bitness, like the
                                 // End call in WebServiceThread.
                                 if (Environment.Is64BitProcess)
                                    CreateSSLSupportLog64(traceFileName);
                                 else
                                    CreateSSLSupportLog(traceFileName);
                              }
                           }
                        }
                     }
                  }
               }
            }
         }
      }
      #region Timer
      /// <remarks>If a local client closes the connection between Torravo\WebScan\WebScanClient and Torravo\WebScan\WebScanService, 
      /// Torravo/WebScan/WebScanHost.exe stays running and once WebScanClient ActiveX is invoked again to consume a new
      /// EMPTY host will be used and host for the terminated session will stay open consuming resources until the service 
      /// is stopped. The method checks that hosts are operational every <paramref name="_timer.Interval">_timer.Interval</paramref> 
      /// seconds and kills dead hosts.
      /// </remarks>
      private void _timer_Elapsed(object sender, ElapsedEventArgs e)
      {
         try
         {
            // Elapsed can still run on a pool thread after StopService disables the timer, so the
            // flag is rechecked before touching hosts.
            if (_timer.Enabled == true)
            {
               WebToolkitManager.Instance.CheckHostState(_testMode);
            }
         }
         catch (Exception ex)
         {
            // Failures are logged and not rethrown, so the next tick still runs.
            Program.WebScanServiceTracer.TraceEvent(
                TraceEventType.Error,
                (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, ex.ToString());
         }
      }
      #endregion
      #endregion

      #region Designer Generated Code

      /// <summary>
      /// Required designer variable.
      /// </summary>
      private IContainer components = null;

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// ServiceName identifies this service to the service control manager.
      /// </summary>
      private void InitializeComponent()
      {
         this.ServiceName = "RENRILIO Torravo Scan Service";
      }

      #endregion

   }
}
