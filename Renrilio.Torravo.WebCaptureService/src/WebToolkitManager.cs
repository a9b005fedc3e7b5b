using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebCaptureInterfaces.Event;
using Renrilio.Torravo.WebToolkit;
using Renrilio.Torravo.WebToolkit.Communication;

namespace Renrilio.Torravo.WebCaptureService
{
   /// <summary>
   /// Keeps the toolkit hosts: one for each user, or, for a remote user in multisession mode, one
   /// for each session. A host is started through the runner, reached through its
   /// WebToolkitClient, and picked for later calls by the session it holds.
   /// </summary>
   class WebToolkitManager
   {
      private const string RunnerExe = "Renrilio.Torravo.WebCaptureRunner.exe";
      private const string HostName = "Renrilio.Torravo.WebToolkitHost";

      public static readonly WebToolkitManager Instance = new WebToolkitManager();

      private readonly List<HostConnection> _hosts = new List<HostConnection>();
      private readonly object _launchSync = new object();
      private readonly object _checkSync = new object();

      /// <summary>
      /// A started host: its user (null for the local desktop user), its process, its connection,
      /// and the session and last async token it holds.
      /// </summary>
      internal class HostConnection
      {
         public string UserSid;
         public Process Process;
         public string Token;
         public WebToolkitClient Connection { get; set; }
         public string Session { get; set; }
      }

      /// <summary>
      /// The toolkit of the host that holds the session.
      /// </summary>
      public IScanService GetWebToolkit(string sessionId)
      {
         HostConnection host = FindBySession(sessionId);
         if (host == null)
            throw new ISISWebException(ISISWebErrorCode.SessionInvalidError);
         return host.Connection;
      }

      /// <summary>
      /// The running host of the user, or a new one. In multisession mode a remote user reuses only
      /// a host that holds no session yet.
      /// </summary>
      public HostConnection LaunchHost(bool testMode, string userSid)
      {
         // Launches run one at a time; calls to running hosts go on meanwhile.
         lock (_launchSync)
         {
            bool hostPerSession = userSid != null && RemoteUsersManager.IsMultisessionEnabled;
            HostConnection host;
            lock (_hosts)
               host = _hosts.FirstOrDefault(h => h.UserSid == userSid && !HasExited(h) && (!hostPerSession || string.IsNullOrEmpty(h.Session)));
            if (host != null)
               return host;

            string dir = Path.GetDirectoryName(typeof(WebToolkitManager).Assembly.Location);
            int[] running = GetHostProcesses().Select(p => p.Id).ToArray();
            Process explorer = null;
            WebToolkitClient client;
            try
            {
               client = WebToolkitClient.CreateInstance(HostName, Path.Combine(dir, RunnerExe), GetFreePort(), dir, ref explorer, userSid, testMode);
            }
            catch (Exception)
            {
               // A host that started but could not be reached would be left without an owner.
               foreach (Process started in GetHostProcesses().Where(p => !running.Contains(p.Id)))
                  Kill(started);
               throw;
            }
            host = new HostConnection { UserSid = userSid, Connection = client, Process = GetHostProcesses().FirstOrDefault(p => !running.Contains(p.Id)) };
            lock (_hosts)
               _hosts.Add(host);
            Program.WebScanServiceTracer.TraceInformation("Host {0} launched for user SID '{1}'", host.Process == null ? 0 : host.Process.Id, userSid);
            return host;
         }
      }

      /// <summary>
      /// Disposes the host of the session when it no longer answers; returns its user SID, or null.
      /// </summary>
      public string DisposeHostIfInvalidState(string sessionId)
      {
         HostConnection host = FindBySession(sessionId);
         if (host == null || Answers(host))
            return null;
         DisposeHost(host);
         return host.UserSid;
      }

      /// <summary>
      /// A host of multisession mode serves one session: it is disposed when that session ends,
      /// and its user SID is returned; otherwise null.
      /// </summary>
      public string DisposeHostIfSessionNumberExceeded(string sessionId)
      {
         HostConnection host = FindBySession(sessionId);
         if (host == null || host.UserSid == null || !RemoteUsersManager.IsMultisessionEnabled)
            return null;
         DisposeHost(host);
         return host.UserSid;
      }

      public void UpdateTokenOfAsyncOperation(string sessionId, string tokenId)
      {
         HostConnection host = FindBySession(sessionId);
         if (host != null)
            host.Token = tokenId;
      }

      /// <summary>
      /// Stops every host process, those started before this service run included.
      /// </summary>
      public void KillHosts()
      {
         lock (_hosts)
         {
            foreach (HostConnection host in _hosts.ToArray())
               DisposeHost(host);
         }
         foreach (Process process in GetHostProcesses())
            Kill(process);
      }

      /// <summary>
      /// Disposes the hosts that no longer answer and starts a new one for a remote user.
      /// </summary>
      public void CheckHostState(bool testMode)
      {
         // A check still waiting for a busy host is not joined by the next one.
         if (!Monitor.TryEnter(_checkSync))
            return;
         try
         {
            HostConnection[] hosts;
            lock (_hosts)
               hosts = _hosts.ToArray();
            foreach (HostConnection host in hosts.Where(h => !Answers(h)))
            {
               Program.WebScanServiceTracer.TraceInformation("Host of user SID '{0}' does not answer and is disposed", host.UserSid);
               DisposeHost(host);
               if (host.UserSid != null)
                  LaunchHost(testMode, host.UserSid);
            }
         }
         finally
         {
            Monitor.Exit(_checkSync);
         }
      }

      private HostConnection FindBySession(string sessionId)
      {
         lock (_hosts)
            return string.IsNullOrEmpty(sessionId) ? null : _hosts.FirstOrDefault(h => h.Session == sessionId);
      }

      private static bool HasExited(HostConnection host)
      {
         return host.Process != null && host.Process.HasExited;
      }

      /// <summary>
      /// A host answers when its process runs and it replies to a status query with both ids empty,
      /// which touches no session, so that the check does not keep an idle session alive. A host
      /// whose reply times out (one left with an unanswered dialog holds its calls) does not answer.
      /// </summary>
      private static bool Answers(HostConnection host)
      {
         try
         {
            return !HasExited(host) && host.Connection.GetStatus(string.Empty, string.Empty) != null;
         }
         catch (Exception ex)
         {
            Program.WebScanServiceTracer.TraceEvent(TraceEventType.Warning, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, ex.Message);
            return false;
         }
      }

      private void DisposeHost(HostConnection host)
      {
         lock (_hosts)
            _hosts.Remove(host);
         try
         {
            host.Connection.Dispose();
         }
         catch (Exception ex)
         {
            Program.WebScanServiceTracer.TraceEvent(TraceEventType.Warning, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, ex.Message);
         }
         if (host.Process != null)
            Kill(host.Process);
      }

      private static void Kill(Process process)
      {
         try
         {
            if (!process.HasExited)
               process.Kill();
         }
         catch (Exception ex)
         {
            Program.WebScanServiceTracer.TraceEvent(TraceEventType.Warning, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, ex.Message);
         }
      }

      /// <summary>
      /// Processes that run the host executable, found by their loaded modules: under Mono the
      /// process name is that of the runtime.
      /// </summary>
      private static IEnumerable<Process> GetHostProcesses()
      {
         return Process.GetProcesses().Where(p =>
         {
            try
            {
               return p.Modules.Cast<ProcessModule>().Any(m => string.Equals(m.ModuleName, HostName + ".exe", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
               return false;
            }
         }).ToArray();
      }

      private static int GetFreePort()
      {
         TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
         listener.Start();
         int port = ((IPEndPoint)listener.LocalEndpoint).Port;
         listener.Stop();
         return port;
      }
   }
}
