/*
 * Lists the users of active, non-zero Windows Terminal Services sessions on the local machine,
 * each with its session id, user name and SID. GetActiveUsers gets the native session array, walks
 * it struct by struct, and hands each entry to GetUserInfo. GetUserInfo queries the user and
 * domain names, keeps only active sessions, and resolves the SID. Every native buffer is released
 * with WTSFreeMemory in a finally block, and failures are written to the "WebScanService" trace
 * source.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Renrilio.Torravo.WebCaptureService
{
   /// <summary>
   /// Class allows to enumerate active user sessions. Required as a workaround for 
   /// HttpContext.Current.User None situation in Service context after deserializatoin.
   /// </summary>
   public class WTSHelper
   {
      #region Win32 specific declarations
      /// <summary>
      /// Members are numbered from 0 in declaration order and are compared with the native state
      /// value, so WTSActive is 0; reordering them changes which sessions count as active.
      /// </summary>
      private enum WTS_CONNECTSTATE_CLASS
      {
         WTSActive,
         WTSConnected,
         WTSConnectQuery,
         WTSShadow,
         WTSDisconnected,
         WTSIdle,
         WTSListen,
         WTSReset,
         WTSDown,
         WTSInit
      }

      /// <summary>
      /// The position of each member is the numeric value passed to the native query, so
      /// WTSUserName is 5 and WTSDomainName is 7; inserting or reordering members changes what is
      /// queried.
      /// </summary>
      private enum WTS_INFO_CLASS
      {
         WTSInitialProgram,
         WTSApplicationName,
         WTSWorkingDirectory,
         WTSOEMId,
         WTSSessionId,
         WTSUserName,
         WTSWinStationName,
         WTSDomainName,
         WTSConnectState,
         WTSClientBuildNumber,
         WTSClientName,
         WTSClientDirectory,
         WTSClientProductId,
         WTSClientHardwareId,
         WTSClientAddress,
         WTSClientDisplay,
         WTSClientProtocolType
      }

      /// <summary>
      /// Read from native memory with Marshal.PtrToStructure, so the field order and types must
      /// match the native session record.
      /// </summary>
      private struct WTS_SESSION_INFO
      {
         public int SessionId;
         public System.IntPtr WinStationName;
         public WTS_CONNECTSTATE_CLASS State;
      }

      /// <summary>
      /// Returns nonzero on success. It then allocates an array of count records at ppSessionInfo,
      /// which must later be freed with WTSFreeMemory.
      /// </summary>
      [DllImport("Wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
      private static extern int WTSEnumerateSessionsW(System.IntPtr hServer, uint reserved, uint version,
            out System.IntPtr ppSessionInfo, out int count);

      [DllImport("Wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
      private static extern int WTSQuerySessionInformationW(System.IntPtr hServer, int sessionId, WTS_INFO_CLASS classInfo,
            out System.IntPtr data, out uint sizeInBytes);

      [DllImport("Wtsapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
      private static extern void WTSFreeMemory(System.IntPtr handle);
      #endregion

      #region public methods
      /// <summary>
      /// Returns an empty array when enumeration fails or no session qualifies; it never returns
      /// null.
      /// </summary>
      public static UserInfo[] GetActiveUsers()
      {
         List<UserInfo> res = new List<UserInfo>();

         System.IntPtr hSessions = System.IntPtr.Zero;
         int sessionCount;
         // IntPtr.Zero selects the local server, and version must be 1.
         if (WTSEnumerateSessionsW(System.IntPtr.Zero, 0, 1, out hSessions, out sessionCount) != 0)
         {
            // The stride between records, taken from the managed layout: 12 bytes in a 32-bit
            // process (int, pointer, enum) and 24 in a 64-bit one, where the pointer is aligned to
            // 8.
            int structSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
            System.IntPtr pSI = hSessions;
            //Query each session for the client information
            try
            {
               for (int i = 0; i < sessionCount; i++)
               {
                  WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure(pSI, typeof(WTS_SESSION_INFO));
                  // Advances by one record; without this, every iteration would read the first
                  // session again.
                  pSI = System.IntPtr.Add(pSI, structSize);
                  UserInfo ui = GetUserInfo(si);
                  if (ui != null)
                  {
                     res.Add(ui);
                  }
               }

            }
            finally
            {
               // The session array is freed even when GetUserInfo throws, for example when a SID
               // cannot be resolved; that exception still reaches the caller.
               if (hSessions != System.IntPtr.Zero)
               {
                  WTSFreeMemory(hSessions);
               }
            }
         }
         else
         {
            _webScanServiceTracer.TraceEvent(TraceEventType.Error, 0, "WTSEnumerateSessions failed with error {0}", Marshal.GetLastWin32Error());
         }

         return res.ToArray();
      }

      #endregion

      #region private methods
      /// <summary>
      /// Uses the same source name that EnableSSLSupportLog looks up in the service's config file,
      /// so both write to the listener configured there.
      /// </summary>
      static TraceSource _webScanServiceTracer = new TraceSource("WebScanService");

      /// <summary>
      /// Returns null unless both name queries succeed with a nonzero size and the session has a
      /// nonzero id and is in the active state.
      /// </summary>
      private static UserInfo GetUserInfo(WTS_SESSION_INFO sessionInfo)
      {
         System.IntPtr userNameBuffer = System.IntPtr.Zero;
         System.IntPtr domainNameBuffer = System.IntPtr.Zero;
         UserInfo ui = null;
         try
         {
            uint userNameSize;
            uint domainNameSize;
            // The && chain short-circuits, so the domain is queried only after the user name
            // succeeds, and the error trace reports the last error of whichever call stopped the
            // chain.
            if (WTSQuerySessionInformationW(System.IntPtr.Zero, sessionInfo.SessionId, WTS_INFO_CLASS.WTSUserName,
               out userNameBuffer, out userNameSize) != 0 && userNameSize > 0 &&
               WTSQuerySessionInformationW(System.IntPtr.Zero, sessionInfo.SessionId, WTS_INFO_CLASS.WTSDomainName, out domainNameBuffer, out domainNameSize) != 0 && domainNameSize > 0)
            {
               string userName = Marshal.PtrToStringUni(userNameBuffer);
               userName = userName.Trim('\0');
               string domainName = Marshal.PtrToStringUni(domainNameBuffer);
               domainName = domainName.Trim('\0');
               if ((sessionInfo.SessionId != 0) && (sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSActive))
               {
                  ui = new UserInfo
                  {
                     SessionId = sessionInfo.SessionId,
                     UserName = userName,
                     Sid = GetUserSid(domainName, userName)
                  };

                  _webScanServiceTracer.TraceInformation("Active user {0} with SID {1}", userName, ui.Sid);

               }
            }
            else
            {
               _webScanServiceTracer.TraceEvent(TraceEventType.Error, 0, "WTSQuerySessionInformation failed with error {0}", Marshal.GetLastWin32Error());
            }
         }
         finally
         {
            // Each buffer is freed on every path, including sessions that are later filtered out.
            if (userNameBuffer != System.IntPtr.Zero)
            {
               WTSFreeMemory(userNameBuffer);
               userNameBuffer = System.IntPtr.Zero;
            }
            if (domainNameBuffer != System.IntPtr.Zero)
            {
               WTSFreeMemory(domainNameBuffer);
               domainNameBuffer = System.IntPtr.Zero;
            }
         }
         return ui;
      }

      /// <summary>
      /// NTAccount.Translate throws when the account cannot be mapped, and that exception is not
      /// caught here. The result is the SID's string form.
      /// </summary>
      private static string GetUserSid(string domainName, string accountName)
      {
         NTAccount ntAccount = new NTAccount(domainName, accountName);
         SecurityIdentifier identifier = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
         return identifier.ToString();
      }
      #endregion

      #region nested classes

      /// <summary>
      /// A plain data holder filled only by GetUserInfo.
      /// </summary>
      public class UserInfo
      {
         public int SessionId;
         public string UserName;
         public string Sid;
      }
      #endregion
   }
}
