using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using Renrilio.Torravo.WebCaptureInterfaces.Event;

namespace Renrilio.Torravo.WebCaptureService
{
   /// <summary>
   /// Who the caller of the current request is: local or remote, and for a remote caller the SID
   /// of the Windows account, taken from Negotiate on the auth endpoint or from Basic credentials.
   /// A remote account counts only when it belongs to the remote users group.
   /// </summary>
   static class AuthenticationManager
   {
      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
      private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

      [DllImport("kernel32.dll", SetLastError = true)]
      private static extern bool CloseHandle(IntPtr handle);

      private const int LOGON32_LOGON_NETWORK = 3;
      private const int LOGON32_PROVIDER_DEFAULT = 0;

      /// <summary>
      /// SID of the caller authenticated by the transport, or null.
      /// </summary>
      public static string GetUserSID()
      {
         ServiceSecurityContext context = ServiceSecurityContext.Current;
         return context == null ? null : GetSid(context.WindowsIdentity);
      }

      /// <summary>
      /// Answers 401 with a Negotiate and Basic challenge. The Location names the endpoint where
      /// Negotiate is served.
      /// </summary>
      public static void RequestToAuthenticate(string path)
      {
         OutgoingWebResponseContext response = WebOperationContext.Current.OutgoingResponse;
         response.StatusCode = HttpStatusCode.Unauthorized;
         response.Headers.Add(HttpResponseHeader.WwwAuthenticate, "Negotiate");
         response.Headers.Add(HttpResponseHeader.WwwAuthenticate, "Basic realm=\"RENRILIO Torravo Scan Service\"");
         response.Location = path;
      }

      /// <summary>
      /// Remote callers must name their account; local ones run as the desktop user.
      /// </summary>
      public static bool AuthenticationRequired()
      {
         return CheckIfRemoteRequest();
      }

      /// <summary>
      /// SID of the account given in the Basic Authorization header, once Windows accepts its
      /// password; null when there is no such header or the logon fails.
      /// </summary>
      public static string GetUserSidFromBasicAuthentication()
      {
         string header = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
         if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return null;

         string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(new[] { ':' }, 2);
         string[] account = credentials[0].Split('\\');
         IntPtr token;
         try
         {
            if (credentials.Length < 2 || !LogonUser(account[account.Length - 1], account.Length > 1 ? account[0] : null, credentials[1],
               LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out token))
               return null;
         }
         catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
         {
            Program.WebScanServiceTracer.TraceEvent(TraceEventType.Warning, (int)WebScanServiceTraceEvents.WebScanServiceTracerEvent, "Windows logon is not available on this system: {0}", ex.Message);
            return null;
         }
         try
         {
            using (WindowsIdentity identity = new WindowsIdentity(token))
               return GetSid(identity);
         }
         finally
         {
            CloseHandle(token);
         }
      }

      /// <summary>
      /// True when the current request does not come from this machine.
      /// </summary>
      public static bool CheckIfRemoteRequest()
      {
         return IsRemote(OperationContext.Current.IncomingMessageProperties);
      }

      /// <summary>
      /// A request whose sender address is not a loopback address is remote.
      /// </summary>
      internal static bool IsRemote(MessageProperties properties)
      {
         object endpoint;
         IPAddress address;
         return properties.TryGetValue(RemoteEndpointMessageProperty.Name, out endpoint) &&
            IPAddress.TryParse(((RemoteEndpointMessageProperty)endpoint).Address, out address) && !IPAddress.IsLoopback(address);
      }

      private static string GetSid(WindowsIdentity identity)
      {
         if (identity == null || identity.IsAnonymous || identity.User == null)
            return null;
         if (CheckIfRemoteRequest() && !new WindowsPrincipal(identity).IsInRole(RemoteUsersManager.GroupName ?? string.Empty))
         {
            Program.WebScanServiceTracer.TraceInformation("{0} is not a member of the remote users group", identity.Name);
            return null;
         }
         return identity.User.Value;
      }
   }
}
