/*
 * Checks for, fetches and starts a toolkit update from an update folder URL. Every public entry
 * first resolves that folder through GetUpdateUri, which refuses remote sessions and a missing or
 * disabled configuration. CheckUpdate reads the version and checksum files and compares versions.
 * PrepareUpdate repeats that check to get the checksum, then returns a state at once while a
 * background thread downloads and verifies the setup file. StartUpdate runs the file only once
 * that state reached Completed, so callers must poll the prepared state before starting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebToolkit.Properties;

namespace Renrilio.Torravo.WebToolkit.AutoUpdate
{
   /// <summary>
   /// Reads the version information from the update URL, downloads and verifies the setup file and starts it.
   /// The update folder holds version.json (AutoUpdateVersionInfoFile), checksum.json (AutoUpdateChecksumInfo,
   /// SHA-256 of the setup file in hex) and setup.exe.
   /// </summary>
   internal static class AutoUpdateManager
   {
      const string VersionFileName = "version.json";
      const string ChecksumFileName = "checksum.json";
      const string SetupFileName = "setup.exe";

      /// <summary>
      /// The update folder: the configured URL, or the caller's when custom URLs are allowed.
      /// </summary>
      static Uri GetUpdateUri(Session session, HostConfiguration configuration, UpdateSettings settings)
      {
         if (session is RemoteSession)
            throw new ISISWebException(ISISWebErrorCode.MethodIsNotAllowedRemotely);
         if (configuration == null || !configuration.Enabled)
            throw new ISISWebException(ISISWebErrorCode.AutoUpdateDisabled);

         // The caller's URL wins only when custom URLs are allowed and it is non-empty; settings
         // may be null, which falls back to the configured URL.
         string url = configuration.AllowCustomUrl && !string.IsNullOrEmpty(settings?.Url) ? settings.Url : configuration.Url;
         // Without a trailing slash, new Uri(base, name) replaces the last segment. A folder URL
         // ending in upd would then resolve version.json beside upd instead of inside it.
         return new Uri(url.EndsWith("/") ? url : url + "/");
      }

      static T Read<T>(Uri uri)
      {
         // The whole body is loaded into memory before deserializing; network and JSON errors
         // propagate to the caller.
         using (WebClient client = new WebClient())
         using (MemoryStream stream = new MemoryStream(client.DownloadData(uri)))
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
      }

      static CheckUpdateResult CheckUpdate(Session session, Uri updateUri)
      {
         // Only the Win entry of the version file is used; its Version must parse as
         // System.Version. For example, 2.1.0 against a toolkit at 2.0.5 gives UpdateAvailable
         // true.
         AutoUpdateVersionInfo info = Read<AutoUpdateVersionInfoFile>(new Uri(updateUri, VersionFileName)).Win;
         return new CheckUpdateResult
         {
            SessionID = session.SessionID,
            Version = Common.ToolkitVersion.ToString(),
            NewVersion = info.Version,
            Description = info.Description,
            Checksum = Read<AutoUpdateChecksumInfo>(new Uri(updateUri, ChecksumFileName)).Checksum,
            UpdateAvailable = new Version(info.Version) > Common.ToolkitVersion
         };
      }

      /// <summary>
      /// Compares the offered version with the toolkit's.
      /// </summary>
      public static CheckUpdateResult CheckUpdate(Session session, HostConfiguration configuration, UpdateSettings settings)
      {
         return CheckUpdate(session, GetUpdateUri(session, configuration, settings));
      }

      /// <summary>
      /// Starts downloading the setup file into a new temporary folder; the returned state follows the download
      /// and the checksum verification.
      /// </summary>
      public static AutoUpdateAsyncState PrepareUpdate(Session session, HostConfiguration configuration, UpdateSettings settings)
      {
         Uri updateUri = GetUpdateUri(session, configuration, settings);
         // This check runs synchronously, so an unreachable update folder throws here to the
         // caller instead of landing in the state.
         string checksum = CheckUpdate(session, updateUri).Checksum;
         // Each preparation gets its own GUID-named temporary folder, so two preparations never
         // write the same file.
         AutoUpdateAsyncState state = new AutoUpdateAsyncState
         {
            TaskStatus = TaskStatus.InProgress,
            SetupFile = Path.Combine(Path.GetTempPath(), Common.CreateDashlessGUID(), SetupFileName)
         };
         // A background thread does not keep the process alive if the host exits mid-download.
         new Thread(() => Download(state, new Uri(updateUri, SetupFileName), checksum)) { IsBackground = true }.Start();
         return state;
      }

      static void Download(AutoUpdateAsyncState state, Uri setupUri, string checksum)
      {
         try
         {
            Directory.CreateDirectory(Path.GetDirectoryName(state.SetupFile));
            using (WebResponse response = WebRequest.Create(setupUri).GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(state.SetupFile))
            {
               byte[] buffer = new byte[65536];
               long done = 0;
               int read;
               while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
               {
                  output.Write(buffer, 0, read);
                  done += read;
                  // ContentLength is -1 when the server sends none, and then Progress stays 0
                  // until the end. Otherwise, 32768 of 131072 bytes gives 25.
                  if (response.ContentLength > 0)
                     state.Progress = (int)(done * 100 / response.ContentLength);
               }
            }

            // The hash is rendered as hex without dashes and compared ignoring case, matching the
            // checksum file's hex form.
            using (SHA256 sha = SHA256.Create())
            using (FileStream file = File.OpenRead(state.SetupFile))
               if (!string.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""), checksum, StringComparison.OrdinalIgnoreCase))
                  throw new InvalidDataException(Resources.FailedSetupFileVerification);

            // Progress is forced to 100 because a download of unknown length never updated it.
            state.Progress = 100;
            state.TaskStatus = TaskStatus.Completed;
         }
         catch (Exception ex)
         {
            WebToolkit.WebToolkitTracer.TraceEvent(TraceEventType.Error, 1, ex.ToString());
            // Error is set before the status, so a poller that sees Error always finds the
            // exception.
            state.Error = ex;
            state.TaskStatus = TaskStatus.Error;
         }
      }

      /// <summary>
      /// Starts the setup file of a completed preparation.
      /// </summary>
      public static void StartUpdate(AutoUpdateAsyncState state)
      {
         if (state == null || state.TaskStatus != TaskStatus.Completed)
            throw new InvalidOperationException(Resources.AutoUpdatePrepareNotCompleted);
         Process.Start(state.SetupFile);
      }
   }
}
