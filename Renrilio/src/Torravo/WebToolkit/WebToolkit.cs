using PixTools;
using PixTools.PixCore;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Renrilio.Torravo.WebToolkit.Communication;
using Renrilio.Torravo.WebToolkit.AutoUpdate;
using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebToolkit.Filters;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Renrilio.Torravo.WebToolkit
{
   /// <summary>
   /// WebToolkit class - top level API class.
   /// </summary>
   public class WebToolkit : IScanService, IDisposable
   {
      WebToolkitServer _webToolkitServer = null;
      Session currentSession = null;
      bool _testMode = false;
      DialogMonitor _dialogMonitor = new DialogMonitor();
      string _userSid = string.Empty;
      HostConfiguration _hostConfiguration;
      object lockObject = new object();
      string toolkitVersion = string.Empty;
      private static TraceSource _webToolkitTracer = new TraceSource("WebToolkit");

      /// <summary>
      /// Returns the WebToolkit tracer instance
      /// </summary>
      internal static TraceSource WebToolkitTracer
      {
         get
         {
            return _webToolkitTracer;
         }
      }

      /// <summary>
      /// Returns the toolkit version.
      /// </summary>
      internal string ToolkitVersion
      {
         get
         {
            return toolkitVersion;
         }
      }

      /// <summary>
      /// Protected WebToolkit constructor.
      /// </summary>
      /// <param name="testMode"></param>
      /// <param name="hostConfiguration">The host configuration</param>
      protected WebToolkit(bool testMode, HostConfiguration hostConfiguration, string userSid)
      {
         _testMode = testMode;
         _hostConfiguration = hostConfiguration;
         toolkitVersion = Renrilio.Torravo.WebToolkit.Common.ToolkitVersion.ToString();
         _userSid = userSid;

         Assembly currAssembly = Assembly.GetExecutingAssembly();
         string modulePath = Path.GetDirectoryName(currAssembly.Location);
         const string productCode = "RenrilioTorravoWebCapture";
         String commonFolder = Path.Combine(modulePath, "Common");
         String driverFolder = Path.Combine(modulePath, "Drivers");
         TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Information, userSid, 1,
             $"PixTools.PixRegister.Register('{productCode}', '{commonFolder}', '{driverFolder}');");
         // A failed registration aborts construction, so no instance exists without PixTools
         // registered.
         if (!PixTools.PixRegister.Register(productCode, commonFolder, driverFolder))
            throw new Exception("PixTools registration failed.");

         // The handler is subscribed before the UI thread is started with this monitor.
         _dialogMonitor.DialogShown += new EventHandler<DialogShownEventArgs>(DialogMonitor_DialogShown);
         Common.InitUIThread(_dialogMonitor);
      }

      /// <summary>
      /// Handles <see cref="DialogShownEventArgs"/>.
      /// Both parameters are ignored. In the future if WebToolkit is able
      /// to determine the path of the dialog box opened it will use this
      /// information to produce better error messages and maybe display
      /// the message to the user as is.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void DialogMonitor_DialogShown(object sender, DialogShownEventArgs e)
      {
         // Only remote sessions react to dialogs. For a local session the event is ignored.
         if (currentSession is RemoteSession)
         {
           if (_hostConfiguration != null && _hostConfiguration.RemoteSessionDialogSuppress)
           {
             // Closes the dialog and returns without recording an error on the session.
             _dialogMonitor.CloseDialog(e.DialogInformation);
             return;
           }
           else
           {
             // no special handling for this scenario will be implemented at this time because
             // this is not the primary usage of the WebToolkit.
             // setting the Session.SessionException property will cause this exception
             // to be re-thrown at many locations.
             currentSession.SessionException = new DialogShownException(e.DialogInformation);
           }
         }
      }

      static WebToolkit instance = null;

      /// <summary>
      /// Hosted instance
      /// </summary>
      /// <param name="serverPort"></param>
      /// <param name="testMode"></param>
      /// <param name="uri"></param>
      /// <param name="userSid"></param>
      /// <returns></returns>
      public static Renrilio.Torravo.WebToolkit.WebToolkit CreateWebToolkitHostInstance(int serverPort,
                                                                                   bool testMode,
                                                                                   string uri,
                                                                                   string userSid)
      {
         // Creates the singleton only on the first call. Later calls ignore every argument and
         // return the same instance.
         if (instance == null)
         {
            Exception ex = null;
            HostConfiguration hostConfiguration = HostConfiguration.LoadFromFile("host.config", out ex);
            // A configuration load error is traced and then ignored, and construction still goes
            // ahead with whatever LoadFromFile returned.
            if (ex != null)
               TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Error, userSid, 1, string.Format("Following error occured during loading configuration file: {0}", ex.ToString()));
            
            instance = new Renrilio.Torravo.WebToolkit.WebToolkit(testMode, hostConfiguration, userSid);
            // The server receives the fully constructed instance, so PixTools registration and the
            // UI thread are set up before any request can arrive.
            instance._webToolkitServer = new WebToolkitServer(serverPort, instance, uri);
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, userSid, 1, "An instance of WebToolkitServer was created.");
            AssemblyName currentAssemblyName = typeof(WebToolkit).Assembly.GetName();
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, userSid, 1, string.Format("The version of the {0} is: {1}", currentAssemblyName.Name, currentAssemblyName.Version));
         }
         return instance;
      }

      /// <summary>
      /// Creates new WebToolkit instance.
      /// </summary>
      /// <param name="testMode">flag indicating whether WebToolkit is running in test mode</param>
      /// <returns>new instance</returns>
      public static Renrilio.Torravo.WebToolkit.WebToolkit CreateInstance(bool testMode, string userSid, bool createNew = false)
      {
         // Without createNew the shared singleton is reused or created. With createNew a separate
         // instance is built that the singleton field does not hold. Both paths pass a null host
         // configuration, so a remote session records its dialogs as errors instead of closing them.
         return !createNew ? instance ?? (instance = new Renrilio.Torravo.WebToolkit.WebToolkit(testMode, null, userSid)) :
                                                      new Renrilio.Torravo.WebToolkit.WebToolkit(testMode, null, userSid);
      }
      
      /// <summary>
      /// Releases all resources used by an instance of this class.
      /// Closes current session and releases all its resources.
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
      }

      /// <summary>
      /// Protected dispose implementation.
      /// </summary>
      /// <param name="disposing"></param>
      void Dispose(bool disposing)
      {
         // The current session is closed with its scanner windows, and the dialog monitor is
         // released.
         if (disposing)
         {
            // If disposing equals true, dispose all managed and unmanaged resources.
            lock (lockObject)
               CloseCurrentSession();
            _dialogMonitor.DialogShown -= DialogMonitor_DialogShown;
            _dialogMonitor.Dispose();
         }
      }
      
      /// <summary>
      /// CloseCurrentSession.
      /// </summary>
      void CloseCurrentSession()
      {
         if (currentSession != null)
         {
            // closeWindows is true so that any scanner windows are closed together with the
            // session.
            currentSession.EndSession(closeWindows: true);
            currentSession = null;
         }
      }

      /// <summary>
      /// Make sure that current session is valid.
      /// </summary>
      /// <param name="sessionID">sessionID to verify (can be null)</param>
      void VerifySession(string sessionID)
      {
         // An expired session is reported as SessionTimedOutError before the ID comparison, so a caller
         // holding the right ID learns why it was rejected.
         if (currentSession != null && currentSession.State == SessionState.Expired)
         {
            WebToolkitTracer.TraceEvent(TraceEventType.Error, 0, "VerifySession failed for session {0}", sessionID);
            throw new ISISWebException(ISISWebErrorCode.SessionTimedOutError);
         }

         // Throws SessionInvalidError when sessionID is null, when there is no session, or when the
         // ID does not match. An empty string passes this check only if the current session's ID
         // is also empty.
         if (sessionID == null
            || currentSession == null
            || currentSession.SessionID != sessionID)
         {
            WebToolkitTracer.TraceEvent(TraceEventType.Error, 0, "VerifySession failed for session {0}", sessionID);
            throw new ISISWebException(ISISWebErrorCode.SessionInvalidError);
         }
      }

      /// <summary>
      /// Calculates tagValue for given tag.
      /// </summary>
      /// <param name="sessionID"></param>
      /// <param name="tagID">The ID of a tag.</param>
      /// <param name="tagType">Type of the tag.</param>
      /// <param name="index">Index.</param>
      /// <returns></returns>
      TagValue GetTagValue(string sessionID, int tagID, TagType tagType, int index)
      {
         TagValue tagValue = new TagValue();
         if (tagType == TagType.Integer)
         {
            tagValue.IntegerValue = currentSession.GetTagIntegerValue(tagID, index);
         }
         else if (tagType == TagType.String)
         {
            tagValue.StringValue = currentSession.GetTagStringValue(tagID);
         }
         else if (tagType == TagType.Rational)
         {
            // A rational is returned as IntegerValue for the numerator plus DenominatorValue. A
            // String tag ignores index.
            Rational tagRationalValue = currentSession.GetTagRationalValue(tagID, index);
            tagValue.IntegerValue = tagRationalValue.Numerator;
            tagValue.DenominatorValue = tagRationalValue.Denominator;
         }
         return tagValue;
      }

      /// <summary>
      /// Calculates tagChoices for given tag.
      /// </summary>
      /// <param name="sessionID"></param>
      /// <param name="tagID">The ID of a tag.</param>
      /// <param name="tagType">Type of the tag.</param>
      /// <returns></returns>
      TagChoices GetTagChoices(string sessionID, int tagID, TagType tagType)
      {
         TagChoices tagChoices = new TagChoices();
         PixTools.PixCore.IChoiceItem choice = currentSession.GetTagChoices(tagID);
         // A missing choice item is reported as an error rather than as ChoiceKind.None. None is
         // used only when the item exists but has no values.
         if (choice == null)
            throw new ISISWebException(ISISWebErrorCode.NoChoicesAvailableError);

         if (tagType == TagType.Integer)
         {
            // Any non-discrete choice type is treated as a range with First, Last and Step.
            if (choice.Type == ChoiceType.Discrete)
            {
               if (choice.Values.Count == 0)
                  tagChoices.ChoiceKind = ChoiceKind.None;
               else
               {
                  tagChoices.ChoiceKind = ChoiceKind.List;
                  tagChoices.IntegerList = new Int32[choice.Values.Count];
                  int i = 0;
                  foreach (int val in choice.Values)
                  {
                     tagChoices.IntegerList[i++] = val;
                  }
               }
            }
            else
            {
               tagChoices.ChoiceKind = ChoiceKind.Range;
               // Casts to Int32 directly, so a boxed value of another numeric type would fail the
               // unbox cast.
               tagChoices.MinValue = (Int32)choice.First;
               tagChoices.MaxValue = (Int32)choice.Last;
               tagChoices.StepValue = (Int32)choice.Step;
            }
         }
         else if (tagType == TagType.String)
         {
            if (choice.Values.Count == 0)
               tagChoices.ChoiceKind = ChoiceKind.None;
            else
            {
               tagChoices.ChoiceKind = ChoiceKind.List;
               // The array is sized from Values.Count but filled from StringValues. The two
               // collections must have the same length.
               tagChoices.StringList = new string[choice.Values.Count];
               int i = 0;
               foreach (string val in choice.StringValues)
               {
                  tagChoices.StringList[i++] = val;
               }
            }
         }
         else if (tagType == TagType.Rational)
         {
            if (choice.Type == ChoiceType.Discrete)
            {
               if (choice.Values.Count == 0)
                  tagChoices.ChoiceKind = ChoiceKind.None;
               else
               {
                  tagChoices.ChoiceKind = ChoiceKind.List;
                  tagChoices.IntegerList = new Int32[choice.Values.Count];
                  tagChoices.RationalDenominatorList = new Int32[choice.Values.Count];
                  int i = 0;
                  foreach (Rational val in choice.Values)
                  {
                     // The numerator and denominator lists share an index, so entry i of each
                     // describes the same rational value.
                     tagChoices.IntegerList[i] = val.Numerator;
                     tagChoices.RationalDenominatorList[i] = val.Denominator;
                     i++;
                  }
               }
            }
            else
            {
               tagChoices.ChoiceKind = ChoiceKind.Range;
               // A rational range is split into parallel numerator and denominator fields. For
               // example, a First of 3/2 gives MinValue 3 and MinDenominatorValue 2.
               tagChoices.MinValue = ((Rational)choice.First).Numerator;
               tagChoices.MaxValue = ((Rational)choice.Last).Numerator;
               tagChoices.StepValue = ((Rational)choice.Step).Numerator;
               tagChoices.MinDenominatorValue = ((Rational)choice.First).Denominator;
               tagChoices.MaxDenominatorValue = ((Rational)choice.Last).Denominator;
               tagChoices.StepDenominatorValue = ((Rational)choice.Step).Denominator;
            }
         }

         return tagChoices;
      }
      
      /// <summary>
      /// Handles common parts of CreateScanJob() and CreateImportJob().
      /// </summary>
      /// <param name="sessionID"></param>
      /// <param name="createJob"></param>
      /// <returns></returns>
      ScanResult CreateJob(string sessionID, Func<string> createJob)
      {
         // The whole job creation runs under the lock, so the session cannot be ended or replaced
         // between verification and job creation.
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("CreateImportJob: sessionID={0}", sessionID));
            ScanResult result = new ScanResult() { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);
               // createJob runs after VerifySession, so inside the delegate currentSession is
               // known to be non-null.
               result.ScanJobID = createJob();
               // The job ID also serves as the async token, so GetStatus can be called with the
               // job ID.
               result.TokenID = result.ScanJobID;
               result.NumberOfScannedImages = currentSession.GetScanJobNumberOfScannedImages(result.ScanJobID);
               result.StatusCode = currentSession.GetAsyncState(result.TokenID).TaskStatus;
            }
            catch (Exception ex)
            {
               result.StatusCode = TaskStatus.Error;
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }

      /// <summary>
      /// Creates a session
      /// </summary>
      /// <param name="licenseKey">application license key</param>
      /// <param name="applicationName"></param>
      /// <param name="closeExistingSession"></param>
      /// <param name="locale"></param>
      /// <param name="idleTimeoutMinutes"></param>
      /// <param name="customize"></param>
      /// <param name="warnDisableOption"></param>
      /// <param name="remoteSession"></param>
      /// <returns></returns>
      /// <returns>
      /// The result of the operation.
      /// In case of failure null <see cref="Result.StatusMessage">StatusMessage</see>
      /// should contain failure details.
      /// </returns>
      public Result CreateSession(
         string licenseKey,
         string applicationName,
         bool closeExistingSession,
         string locale,
         uint idleTimeoutMinutes,
         string customize,
         WarnOption warnDisableOption,
         bool remoteSession)
      {
         lock (lockObject)
         {
            WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1,
               $"CreateSession: licenseKey=***, " +
               $"applicationName={applicationName}, " +
               $"closeExistingSession={closeExistingSession}, locale={locale}, idleTimeoutMinutes={idleTimeoutMinutes}, " +
               $"customize={customize}, warnDisableOption={warnDisableOption}");

            Result result = new Result { Version = ToolkitVersion };
            try
            {
               // With closeExistingSession false, an existing session, even an expired one, blocks
               // creation.
               if (currentSession != null && !closeExistingSession)
               {
                  throw new ISISWebException(ISISWebErrorCode.SessionAlreadyOpenError);
               }

               if (closeExistingSession)
               {
                  CloseCurrentSession();
               }

               // The license is refreshed and set before the session is created, so the check
               // below reflects this call's key.
               CCL ccl = CCL.Instance;
               ccl.Refresh();
               ccl.SetApplicationLicense(applicationName, licenseKey);

               currentSession = CreateSessionInternal(locale, idleTimeoutMinutes, customize, 
                                                      warnDisableOption, remoteSession);
               // The session ID is set before the license check. When the license fails, the
               // caller receives both the new session's ID and the error, and the session stays
               // open.
               result.SessionID = currentSession.SessionID;

               if (!CCL.Instance.ValidApplicationLicense)
               {
                  // No licensed scanners gives InvalidLicenseError. Otherwise the error is
                  // LicensedOnlyForSomeScanners.
                  string[] licensedScanners = CCL.Instance.GetLicensedScanners();
                  if (licensedScanners == null || licensedScanners.Length == 0)
                  {
                     throw new ISISWebException(ISISWebErrorCode.InvalidLicenseError);
                  }
                  throw new ISISWebException(ISISWebErrorCode.LicensedOnlyForSomeScanners);
               }
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }
      
      /// <summary>
      /// Ends a session.
      /// </summary>
      /// <param name="sessionID">ID of the session to be ended</param>
      /// <returns>
      /// The result of the operation.
      /// In case of failure null <see cref="Result.StatusMessage">StatusMessage</see>
      /// should contain failure details.
      /// </returns>
      public Result EndSession(string sessionID)
      {
         Result result = new Result { Version = ToolkitVersion };
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("EndSession: sessionID={0}", sessionID));

            try
            {
               // Check session.
               VerifySession(sessionID);
               currentSession.EndSession(closeWindows: true);
               currentSession = null;
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            // SessionID is cleared on success and on failure alike.
            result.SessionID = null;
         }
         // Collection runs outside the lock, so other callers are not blocked while it runs.
         GC.Collect();
         return result;
      }
      
      /// <summary>
      /// Queries status of a task.
      /// </summary>
      /// <param name="sessionID">ID of the session where related
      /// async task was started</param>
      /// <param name="tokenID">ID of the task</param>
      /// <returns>
      /// The result of the operation. In case of failure
      /// <see cref="ISISWeb.Status">Status</see> is set appropriately.
      /// <see cref="ISISWeb.StatusMessage">StatusMessage</see> contains failure detail.
      /// </returns>
      public StatusResult GetStatus(string sessionID, string tokenID)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("GetStatus: sessionID={0}, tokenID={1}", sessionID, tokenID));
            // When both IDs are empty the call reports Completed without touching any session.
            if (string.IsNullOrEmpty(sessionID) && string.IsNullOrEmpty(tokenID))
            {
               return new StatusResult { StatusCode = TaskStatus.Completed, Version = ToolkitVersion };
            }

            try
            {
               VerifySession(sessionID);
               // The token's state decides which detailed result type is returned. Any unmatched
               // state falls through to a plain StatusResult.
               Session.AsyncState state = currentSession.GetAsyncState(tokenID);
               if (state is Session.ScanJobAsyncState)
               {
                  return GetScanJobStatus(sessionID, tokenID, state as Session.ScanJobAsyncState);
               }
               else if (state is Session.MultipageAsyncState)
               {
                  return GetMultipageStatus(sessionID, tokenID, state as Session.MultipageAsyncState);
               }
               else if (state is Session.LoadScannerAsyncState)
               {
                  return GetLoadScannerStatus(sessionID, tokenID, state as Session.LoadScannerAsyncState);
               }
               else if (state is Session.ScannerListAsyncState)
               {
                  return GetScannerListStatus(sessionID, tokenID, state as Session.ScannerListAsyncState);
               }
               else if (state is Session.ScannerListV2AsyncState)
               {
                  return GetScannerListV2Status(sessionID, tokenID, state as Session.ScannerListV2AsyncState);
               }
               else if(state is AutoUpdateAsyncState)
               {
                  return GetAutoUpdateStatus(sessionID, tokenID, state as AutoUpdateAsyncState);
               }

               StatusResult result = new StatusResult { Version = ToolkitVersion };
               result.SessionID = sessionID;
               result.TokenID = tokenID;
               result.StatusCode = state.TaskStatus;
               // A pending session exception turns an otherwise successful status into Faulted
               // through the catch block.
               currentSession.ThrowSessionException();
               return result;
            }
            catch (Exception ex)
            {
               StatusResult result = new StatusResult { Version = ToolkitVersion };
               result.SessionID = sessionID;
               result.TokenID = tokenID;
               result.StatusCode = TaskStatus.Error;
               UpdateResultFromException(result, ex);
               return result;
            }
         }
      }

      /// <summary>
      /// Loads scanner.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used to load scanner</param>
      /// <param name="loadScannerOption">Option determining how slect which scanner to load</param>
      /// <returns>
      /// The result of the operation. In case of failure
      /// <see cref="ISISWeb.Status">Status</see> is set appropriately.
      /// <see cref="ISISWeb.StatusMessage">StatusMessage</see> contains failure detail.
      /// </returns>
      public LoadScannerResult LoadScanner(string sessionID, LoadScannerOption loadScannerOption)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("LoadScanner: sessionID={0}, loadScannerOption={1}", sessionID, loadScannerOption));
            LoadScannerResult result = new LoadScannerResult { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);

               // Only one async operation may run per session at a time.
               if (currentSession.IsAsyncOperationInProgress())
               {
                  throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
               }

               // The model and connection are read right after the load starts. They may describe
               // the previously loaded scanner until the task completes; GetLoadScannerStatus
               // reports them again.
               result.TokenID = currentSession.LoadScanner(loadScannerOption);
               result.ScannerModel = currentSession.ScannerModel;
               result.DeviceConnectionName = currentSession.ScannerConnection;
               result.StatusCode = currentSession.GetAsyncState(result.TokenID).TaskStatus;
               currentSession.ThrowSessionException();
            }
            catch (Exception ex)
            {
               result.StatusCode = TaskStatus.Error;
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }

      public LoadScannerResult LoadScannerByName(string sessionID, string scannerName)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("LoadScannerByName: sessionID={0}, scannerName={1}", sessionID, scannerName));
            LoadScannerResult result = new LoadScannerResult { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);

               if (currentSession.IsAsyncOperationInProgress())
               {
                  throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
               }

               result.TokenID = currentSession.LoadScannerByName(scannerName);
               result.ScannerModel = currentSession.ScannerModel;
               result.DeviceConnectionName = currentSession.ScannerConnection;
               result.StatusCode = currentSession.GetAsyncState(result.TokenID).TaskStatus;
               currentSession.ThrowSessionException();
            }
            catch (Exception ex)
            {
               result.StatusCode = TaskStatus.Error;
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }

      /// <summary>
      /// Loads list of scanners available to WebToolkit.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used to get list of scanners</param>
      /// <returns>
      /// The result of the operation. In case of failure
      /// <see cref="ISISWeb.Status">Status</see> is set appropriately.
      /// <see cref="ISISWeb.StatusMessage">StatusMessage</see> contains failure detail.
      /// </returns>
      public ScannerListResult GetScannerList(string sessionID)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("GetScannerList: sessionID={0}", sessionID));
            ScannerListResult result = new ScannerListResult { Version = ToolkitVersion };
            try
            {
               VerifySession(sessionID);
               result.SessionID = sessionID;

               if (currentSession.IsAsyncOperationInProgress())
               {
                  throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
               }

               result.TokenID = currentSession.GetScannerList<Session.ScannerListAsyncState>();
               // The device lists are left null here and filled only by GetStatus once the task
               // has completed.
               result.ConnectedDevices = null;
               result.UndetectedDevices = null;
               result.StatusCode = currentSession.GetAsyncState(result.TokenID).TaskStatus;
               currentSession.ThrowSessionException();
            }
            catch (Exception ex)
            {
               result.StatusCode = TaskStatus.Error;
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }

      public ScannerListV2Result GetScannerListV2(string sessionID)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("GetScannerList: sessionID={0}", sessionID));
            ScannerListV2Result result = new ScannerListV2Result { Version = ToolkitVersion };

            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);

               if (currentSession.IsAsyncOperationInProgress())
               {
                  throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
               }

               result.TokenID = currentSession.GetScannerList<Session.ScannerListV2AsyncState>();
               result.Scanners = null;
               result.StatusCode = currentSession.GetAsyncState(result.TokenID).TaskStatus;
               currentSession.ThrowSessionException();

            }
            catch (Exception ex)
            {
               result.StatusCode = TaskStatus.Error;
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }
      
      /// <summary>
      /// Unloads currently loaded scanner.
      /// </summary>
      /// <param name="sessionID">ID of the session that will be used to unload scanner</param>
      /// <returns>
      /// The result of the operation.
      /// In case of failure null <see cref="Result.StatusMessage">StatusMessage</see>
      /// should contain failure details.
      /// </returns>
      public Result UnloadScanner(string sessionID)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("UnloadScanner: sessionID={0}", sessionID));
            Result result = new Result { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);

               currentSession.UnloadScanner(closeWindows: true);
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }

      /// <summary>
      /// Shows scanner UI.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used to show scanner UI</param>
      /// <returns>
      /// The result of the operation. In case of failure
      /// <see cref="ISISWeb.Status">Status</see> is set appropriately.
      /// <see cref="ISISWeb.StatusMessage">StatusMessage</see> contains failure detail.
      /// </returns>
      public StatusResult ShowScannerUI(string sessionID)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("ShowScannerUI: sessionID={0}", sessionID));
            StatusResult result = new StatusResult { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);

               if (currentSession.IsAsyncOperationInProgress())
               {
                  throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
               }

               result.TokenID = currentSession.ShowScannerUI();
               result.StatusCode = currentSession.GetAsyncState(result.TokenID).TaskStatus;
               currentSession.ThrowSessionException();
            }
            catch (Exception ex)
            {
               result.StatusCode = TaskStatus.Error;
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }

      /// <summary>
      /// Retrieves scanner settings.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used to get scanner settings</param>
      /// <returns>
      /// The result of the operation. In case of failure
      /// <see cref="ISISWeb.Status">Status</see> is set appropriately.
      /// <see cref="ISISWeb.StatusMessage">StatusMessage</see> contains failure detail.
      /// </returns>
      public SettingStringResult GetScannerSettings(string sessionID)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("GetScannerSettings: sessionID={0}", sessionID));
            SettingStringResult result = new SettingStringResult { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);

               if (currentSession.IsAsyncOperationInProgress())
               {
                  throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
               }

               result.SettingString = currentSession.GetScannerSettings();
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }

      /// <summary>
      /// Applies scanner settings.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used to apply scanner settings</param>
      /// <param name="settingsOption">Option specifying how to perform update</param>
      /// <param name="settings">XML string that specifies scanner settings</param>
      /// <returns>
      /// The result of the operation.
      /// In case of failure null <see cref="Result.StatusMessage">StatusMessage</see>
      /// should contain failure details.
      /// </returns>
      public Result SetScannerSettings(string sessionID, SetScannerSettingsOption settingsOption, string settings)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("SetScannerSettings: sessionID={0}, settings={1}", sessionID, settings));
            Result result = new Result { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);

               if (currentSession.IsAsyncOperationInProgress())
               {
                  throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
               }

               currentSession.SetScannerSettings(settingsOption, settings);
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }

      /// <summary>
      /// Sets value of a string tag.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used to apply scanner settings</param>
      /// <param name="tagID">ID of a tag to be set</param>
      /// <param name="value">value to be set</param>
      /// <returns>
      /// The result of the operation.
      /// In case of failure null <see cref="Result.StatusMessage">StatusMessage</see>
      /// should contain failure details.
      /// </returns>
      public Result SetTagStringValue(string sessionID, Int32 tagID, string value)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("SetTagStringValue: sessionID={0}, tagID={1}, value={2}", sessionID, tagID, value));
            Result result = new Result { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);

               if (currentSession.IsAsyncOperationInProgress())
               {
                  throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
               }

               currentSession.SetTagStringValue(tagID, value);
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }

      void SetColorFormat(PixColorFormat value)
      {
         currentSession.ColorFormat = value;
      }

      TagResult GetColorFormatTag(string sessionID, Int32 tagID)
      {
         TagResult tagResult = new TagResult { Version = ToolkitVersion };

         try
         {
            tagResult.SessionID = sessionID;
            VerifySession(sessionID);
            tagResult.TagID = tagID;
            tagResult.TagType = TagType.Integer;

            // The color format is stored on the session and reported as an integer tag whose
            // choices are the formats the session makes available.
            tagResult.Value = new TagValue { IntegerValue = (int)currentSession.ColorFormat };

            var formatsValues = currentSession.AvailableColorFormats.Select(color => (int)color).ToArray();

            tagResult.Choices = new TagChoices
            {
               ChoiceKind = ChoiceKind.List,
               IntegerList = formatsValues, 
            };
         }
         catch(Exception e)
         {
            UpdateResultFromException(tagResult, e);
         }

         return tagResult;
      }

      void SetHardwareBarcodeDetection(Int32 value)
      {
         // Any non-zero value enables hardware barcode detection.
         currentSession.UseHardwareBarcodeDetection = Convert.ToBoolean(value);
      }

      TagResult GetHardwareBarcodeDetection(string sessionID, int tagID)
      {
         TagResult tagResult = new TagResult { Version = ToolkitVersion };

         try
         {
            tagResult.SessionID = sessionID;
            VerifySession(sessionID);
            tagResult.TagID = tagID;
            tagResult.TagType = TagType.Integer;
            tagResult.Value = new TagValue { IntegerValue = Convert.ToInt32(currentSession.UseHardwareBarcodeDetection) };
            // Reported as an integer tag with the two choices 0 and 1.
            tagResult.Choices = new TagChoices { ChoiceKind = ChoiceKind.List, IntegerList = new[] { 0, 1 } };
         }
         catch (Exception e)
         {
            UpdateResultFromException(tagResult, e);
         }

         return tagResult;
      }

      /// <summary>
      /// Sets value of an integer tag.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used to apply scanner settings</param>
      /// <param name="tagID">ID of a tag to be set</param>
      /// <param name="value">value to be set</param>
      /// <param name="index">value index</param>
      /// <returns>
      /// The result of the operation.
      /// In case of failure null <see cref="Result.StatusMessage">StatusMessage</see>
      /// should contain failure details.
      /// </returns>
      public Result SetTagIntegerValue(string sessionID, Int32 tagID, Int32 value, Int32 index)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("SetTagIntegerValue: sessionID={0}, tagID={1}, value={2}, index={3}", sessionID, tagID, value, index));
            Result result = new Result { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);

               if (currentSession.IsAsyncOperationInProgress())
               {
                  throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
               }

               // Tags 5940 and 5941 are stored on the session rather than sent to the scanner.
               // GetTag reads back the same two IDs, so the two methods must change together.
               if (tagID == 5940)
               {
                  SetColorFormat((PixColorFormat)value);
               }
               else if (tagID == 5941)
               {
                  SetHardwareBarcodeDetection(value);
               }
               else
               {
                  currentSession.SetTagIntegerValue(tagID, value, index);
               }
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }
      
      /// <summary>
      /// Sets value of a rational tag.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used to apply scanner settings</param>
      /// <param name="tagID">ID of a tag to be set</param>
      /// <param name="numerator">numerator of value to be set</param>
      /// <param name="denominator">denominator of value to be set</param>
      /// <param name="index">value index</param>
      /// <returns>
      /// The result of the operation.
      /// In case of failure null <see cref="Result.StatusMessage">StatusMessage</see>
      /// should contain failure details.
      /// </returns>
      public Result SetTagRationalValue(string sessionID, Int32 tagID, Int32 numerator, Int32 denominator, Int32 index)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("SetTagRationalValue: sessionID={0}, tagID={1}, numerator={2}, denominator={3}, index={4}", sessionID, tagID, numerator, denominator, index));
            Result result = new Result { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);

               if (currentSession.IsAsyncOperationInProgress())
               {
                  throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
               }

               currentSession.SetTagRationalValue(tagID, numerator, denominator, index);
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }
      
      /// <summary>
      /// Maps the CLR type of the tag to a TagType, then reads the value and the choices. A tag of
      /// any type other than Int32, String or Rational fails with IncorrectTagTypeError.
      /// </summary>
      TagResult GetISISTag(string sessionID, Int32 tagID, Int32 index)
      {
         TagResult tagResult = new TagResult { Version = ToolkitVersion };

         try
         {
            tagResult.SessionID = sessionID;
            VerifySession(sessionID);

            tagResult.TagID = tagID;

            Type tagType = currentSession.GetTagType(tagID);
            // Compares exact Type identity, so a derived or nullable type is not matched and ends
            // in IncorrectTagTypeError.
            if (tagType == typeof(Int32))
            {
               tagResult.TagType = TagType.Integer;
            }
            else if (tagType == typeof(String))
            {
               tagResult.TagType = TagType.String;
            }
            else if (tagType == typeof(Rational))
            {
               tagResult.TagType = TagType.Rational;
            }
            else
            {
               // Unknown tag type.
               throw new ISISWebException(ISISWebErrorCode.IncorrectTagTypeError);
            }
            tagResult.Value = GetTagValue(sessionID, tagID, tagResult.TagType, index);
            tagResult.Choices = GetTagChoices(sessionID, tagID, tagResult.TagType);
         }
         catch (Exception ex)
         {
            UpdateResultFromException(tagResult, ex);
         }

         return tagResult;
      }
      
      /// <summary>
      /// Gets tag with a certain ID.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used to apply scanner settings</param>
      /// <param name="tagID">ID of a tag to be set</param>
      /// <param name="index">tag value index</param>
      /// <returns>
      /// The result of the operation.
      /// In case of failure null <see cref="Result.StatusMessage">StatusMessage</see>
      /// should contain failure details.
      /// </returns>
      public TagResult GetTag(string sessionID, Int32 tagID, Int32 index)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("GetTag: sessionID={0}, tagID={1}, index={2}", sessionID, tagID, index));
            TagResult result = new TagResult { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);

               if (currentSession.IsAsyncOperationInProgress())
               {
                  throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
               }

               // Tags 5940 and 5941 are handled by this class and never reach the scanner tag
               // lookup. SetTagIntegerValue routes the same two IDs, so the two methods must
               // change together.
               if (tagID == 5940)
               {
                  // These helpers return a new TagResult, replacing the one created above. Their
                  // own errors are already recorded in the result they return.
                  result = GetColorFormatTag(sessionID, tagID);
               }
               else if (tagID == 5941)
               {
                  result = GetHardwareBarcodeDetection(sessionID, tagID);
               }
               else
               {
                  result = GetISISTag(sessionID, tagID, index);
               }
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }
      
      /// <summary>
      /// Schedules asynchrounous scanning.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used for scanning</param>
      /// <param name="numberOfPages"> Specifies the total number of images to be acquired. A value of 0 indicates unlimited number of pages. </param>
      /// <param name="fileType">FileType in binary format</param>
      /// <param name="imageCompression">image compression type</param>
      /// <returns>
      /// The result of the operation. In case of failure
      /// <see cref="ISISWeb.Status">Status</see> is set appropriately.
      /// <see cref="ISISWeb.StatusMessage">StatusMessage</see> contains failure detail.
      /// </returns>
      public ScanResult CreateScanJob(string sessionID, int numberOfPages, FileType fileType, ImageCompression imageCompression)
      {
         return CreateJob(sessionID, () =>
         {
            // The in-progress check runs inside CreateJob, after VerifySession.
            if (currentSession.IsAsyncOperationInProgress())
            {
               throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
            }
            return currentSession.CreateScanJob(numberOfPages, fileType, imageCompression);
         });
      }

      /// <summary>
      /// Stop scanning asynchronously
      /// </summary>
      /// <param name="scanJobID">ID of the scan job to stop</param>
      /// <returns>
      /// The result of the operation. In case of failure
      /// <see cref="ISISWeb.Status">Status</see> is set appropriately.
      /// <see cref="ISISWeb.StatusMessage">StatusMessage</see> contains failure detail.
      /// </returns>
      public ScanResult StopScanning(string scanJobID)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("StopScanning: scanJobID={0}", scanJobID));
            ScanResult result = new ScanResult { Version = ToolkitVersion };
            try
            {
               // The session ID is derived from the job ID, so a job belonging to another session
               // fails verification.
               string sessionID = SessionHelper.GetSessionIDFromJobID(scanJobID);
               result.SessionID = sessionID;
               VerifySession(sessionID);
               result.ScanJobID = scanJobID;
               currentSession.StopScanning(scanJobID);

               // The status is read after the stop request, so it can still show Running while
               // stopping.
               result.StatusCode = currentSession.GetAsyncState(scanJobID).TaskStatus;
               result.NumberOfScannedImages = currentSession.GetScanJobNumberOfScannedImages(scanJobID);
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }
      
      /// <summary>
      /// Ends a scan job.
      /// </summary>
      /// <param name="scanJobID">ID of a scan job</param>
      /// <returns>
      /// The result of the operation.
      /// In case of failure null <see cref="Result.StatusMessage">StatusMessage</see>
      /// should contain failure details.
      /// </returns>
      public Result EndScanJob(string scanJobID)
      {
         Result result = new Result { Version = ToolkitVersion };
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("EndScanJob: scanJobID={0}", scanJobID));

            try
            {
               string sessionID = SessionHelper.GetSessionIDFromJobID(scanJobID);
               result.SessionID = sessionID;
               VerifySession(sessionID);
               currentSession.EndScanJob(scanJobID);
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }
         }
         GC.Collect();
         return result;
      }

      /// <summary>
      /// Processes a page of a scan job using the given filters.
      /// </summary>
      /// <param name="session">ID of the session</param>
      /// <param name="job">ID of the scan job</param>
      /// <param name="pagenumber">Image number or Image ID</param>
      /// <param name="filters">Image filters</param>
      /// <returns>The result of the operation.</returns>
      public FiltersResult ProcessPage(string session, string job, string pagenumber, FilterSettings filters)
      {
         // Only the job ID and the page value are used. The session argument is ignored and the
         // session is taken from the job ID.
         return ProcessPageWrapper(job, pagenumber, false, FileType.AutoDetect, default(ImageCompression), default(ImageRotation), 0, 0, 0, 0, filters);
      }

      /// <summary>
      /// Clones an image, or a whole job when no source image is given.
      /// </summary>
      /// <param name="session">ID of the session</param>
      /// <param name="settings">Clone settings</param>
      /// <returns>The result of the operation.</returns>
      public CloneImageResult CloneImage(string session, CloneSettings settings)
      {
         CloneImageResult result = new CloneImageResult { Version = ToolkitVersion };
         lock (lockObject)
         {
            WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, string.Format("CloneImage: session={0}, imageID={1}, jobID={2} ", session, settings.Source, settings.JobID));
            try
            {
               VerifySession(session);
               result.SessionID = session;
               // An empty Source clones the whole job. Otherwise only that image is cloned into
               // the job.
               result.Target = string.IsNullOrEmpty(settings.Source)
                                  ? currentSession.CloneJob(settings.JobID)
                                  : currentSession.CloneImage(settings.Source, settings.JobID);
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }

      /// <summary>
      /// Processes a scanned image and returns its stream.
      /// </summary>
      /// <returns>The image stream and its file type.</returns>
      public ImageStreamAndFileType GetImageStream(string scanJobID,
                                                   int imageNumber,
                                                   bool convertToBinary,
                                                   FileType fileType,
                                                   ImageCompression imageCompression,
                                                   ImageRotation rotation,
                                                   int brightness,
                                                   int contrast,
                                                   uint width,
                                                   uint height)
      {
         lock (lockObject)
         {
            WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, string.Format("GetImageID: scanJobID={0}, imageNumber={1}, convertToBinary={2}, fileType={3}, imageCompression={4}, rotation={5}, brightness={6}, contrast={7}, width={8}, height={9}",
                                        scanJobID, imageNumber, convertToBinary, fileType, imageCompression, rotation, brightness, contrast, width, height));
            // No try/catch here, so failures are thrown to the caller instead of being returned in
            // a result.
            VerifySession(SessionHelper.GetSessionIDFromJobID(scanJobID));

            // streamOnly is passed to both ProcessPage and GetImageStream, so the image is
            // produced only as a stream.
            bool streamOnly = true;
            ImageInformation imageInformation = currentSession.ProcessPage(scanJobID,
                                                                           imageNumber.ToString(CultureInfo.InvariantCulture),
                                                                           convertToBinary,
                                                                           fileType,
                                                                           imageCompression,
                                                                           rotation,
                                                                           brightness,
                                                                           contrast,
                                                                           width,
                                                                           height,
                                                                           streamOnly,
                                                                           null);

            // The image was already converted by ProcessPage, so Undefined and zero sizes request
            // it as it is.
            return currentSession.GetImageStream(imageInformation.ImageUrl, FileType.AutoDetect, default(ImageCompression), 0, 0, streamOnly);
         }
      }

      /// <summary>
      /// Processes a scanned image and returns its ID.
      /// </summary>
      /// <returns>The result of the operation.</returns>
      public FiltersResult GetImageID(string scanJobID,
                                      int imageNumber,
                                      bool convertToBinary,
                                      FileType fileType,
                                      ImageCompression imageCompression,
                                      ImageRotation rotation,
                                      int brightness,
                                      int contrast,
                                      uint width,
                                      uint height)
      {
         return ProcessPageWrapper(scanJobID,
                                   imageNumber.ToString(CultureInfo.InvariantCulture),
                                   convertToBinary,
                                   fileType,
                                   imageCompression,
                                   rotation,
                                   brightness,
                                   contrast,
                                   width,
                                   height,
                                   null);
      }

      /// <summary>
      /// Handles common parts of GetImageID() and ProcessPage().
      /// </summary>
      /// <param name="scanJobID"></param>
      /// <param name="imageNumberOrID">Either Image number or Image ID</param>
      /// <param name="convertToBinary"></param>
      /// <param name="fileType"></param>
      /// <param name="imageCompression"></param>
      /// <param name="rotation"></param>
      /// <param name="brightness"></param>
      /// <param name="contrast"></param>
      /// <param name="width"></param>
      /// <param name="height"></param>
      /// <param name="filters">Image filters</param>
      /// <returns></returns>
      FiltersResult ProcessPageWrapper(string scanJobID,
                                       string imageNumberOrID,
                                       bool convertToBinary,
                                       FileType fileType,
                                       ImageCompression imageCompression,
                                       ImageRotation rotation,
                                       int brightness,
                                       int contrast,
                                       uint width,
                                       uint height,
                                       FilterSettings filters)
      {
         FiltersResult imageIDResult = new FiltersResult();
         lock (lockObject)
         {
            WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, string.Format("ProcessPageWrapper: scanJobID={0}, imageNumberOrID={1}", scanJobID, imageNumberOrID));
            imageIDResult.Version = ToolkitVersion;
            try
            {
               string sessionID = SessionHelper.GetSessionIDFromJobID(scanJobID);
               imageIDResult.SessionID = sessionID;
               VerifySession(sessionID);

               ImageInformation imageInformation = currentSession.ProcessPage(scanJobID,
                                                                              imageNumberOrID,
                                                                              convertToBinary,
                                                                              fileType,
                                                                              imageCompression,
                                                                              rotation,
                                                                              brightness,
                                                                              contrast,
                                                                              width,
                                                                              height,
                                                                              false, // No effect for GetImageID()
                                                                              filters);

               imageIDResult.ImageNumber = imageInformation.ImageNumber;
               imageIDResult.ImageID = imageInformation.ImageUrl;
               imageIDResult.MetaData = imageInformation.MetaData;
               imageIDResult.ImageInfo = imageInformation.ImageInfo;
               imageIDResult.FilterResults = imageInformation.FiltersResults;
               if (imageInformation.Annotations != null)
               {
                  imageIDResult.Annotations = imageInformation.Annotations.Annotations;
               }
               // The size is taken from the produced image URL, after processing has finished.
               imageIDResult.ImageSize = currentSession.GetImageSize(imageInformation.ImageUrl);
            }
            catch (Exception ex)
            {
               UpdateResultFromException(imageIDResult, ex);
            }

         }

         return imageIDResult;
      }

      /// <summary>
      /// Updates result from exception.
      /// </summary>
      /// <param name="result">Result.</param>
      /// <param name="ex">The exception to use for updating the result.</param>
      void UpdateResultFromException(Result result, Exception ex)
      {
         string statusMessage;
         // Status and message come from one mapping of the exception, and the full exception is
         // always traced.
         result.Status = Common.GetStatusFromException(ex, out statusMessage);
         result.StatusMessage = statusMessage;
         TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Error, _userSid, 1, ex.ToString());
      }
      
      bool IsMultipage(FileType fileType)
      {
         switch (fileType)
         {
            case FileType.Tiff:
            case FileType.Pdf:
            // AutoDetect counts as multipage, so GetMultipageID accepts it, and only Tiff, Pdf and
            // AutoDetect pass that check.
            case FileType.AutoDetect: // defaults to multi-page
               return true;
            default:
               return false;
         }
      }

      Session CreateSessionInternal(string locale, uint idleTimeoutMinutes, string customize,
                                    WarnOption warnDisableOption, bool remoteSession)
      {
         TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1,
                                $"CreateSessionInternal: remoteSession={remoteSession}");
         
         // A remote session is created without customize, warnDisableOption or the host
         // configuration.
         if (!remoteSession)
            return new Session(locale, idleTimeoutMinutes, _testMode, 
                               _userSid, customize, warnDisableOption, _hostConfiguration);
         else
            return new RemoteSession(locale, idleTimeoutMinutes, 
                                     _testMode, _userSid);
      }
      
      ScanResult GetScanJobStatus(string sessionID, string tokenID, Session.ScanJobAsyncState state)
      {
         ScanResult result = new ScanResult { Version = ToolkitVersion };
         result.SessionID = sessionID;
         result.TokenID = tokenID;
         result.StatusCode = state.TaskStatus;
         try
         {
            result.ScanJobID = tokenID;
            result.NumberOfScannedImages = state.NumberOfScannedImages;
            currentSession.ThrowSessionException();
            // Both session-level and job-level exceptions turn the status into Faulted.
            currentSession.ThrowScanException(result.ScanJobID);
         }
         catch (Exception ex)
         {
            result.StatusCode = TaskStatus.Error;
            UpdateResultFromException(result, ex);
         }

         return result;
      }

      LoadScannerResult GetLoadScannerStatus(string sessionID, string tokenID, Session.LoadScannerAsyncState state)
      {
         LoadScannerResult result = new LoadScannerResult { Version = ToolkitVersion };
         result.SessionID = sessionID;
         result.TokenID = tokenID;
         result.StatusCode = state.TaskStatus;
         try
         {
            result.ScannerModel = currentSession.ScannerModel;
            result.DeviceConnectionName = currentSession.ScannerConnection;
            currentSession.ThrowSessionException();
         }
         catch (Exception ex)
         {
            result.StatusCode = TaskStatus.Error;
            UpdateResultFromException(result, ex);
         }

         return result;
      }

      ScannerListResult GetScannerListStatus(string sessionID, string tokenID, Session.ScannerListAsyncState state)
      {
         ScannerListResult result = new ScannerListResult { Version = ToolkitVersion };
         result.SessionID = sessionID;
         result.TokenID = tokenID;
         result.StatusCode = state.TaskStatus;
         try
         {
            // Device lists are returned only once the task has completed, and stay null while it
            // is running.
            if (result.StatusCode == TaskStatus.Completed)
            {
               result.ConnectedDevices = state.ConnectedDevices;
               result.UndetectedDevices = state.UndetectedDevices;
            }
            currentSession.ThrowSessionException();
         }
         catch (Exception ex)
         {
            result.StatusCode = TaskStatus.Error;
            UpdateResultFromException(result, ex);
         }

         return result;
      }

      ScannerListV2Result GetScannerListV2Status(string sessionID, string tokenID, Session.ScannerListV2AsyncState state)
      {
         ScannerListV2Result result = new ScannerListV2Result { Version = ToolkitVersion };
         result.SessionID = sessionID;
         result.TokenID = tokenID;
         result.StatusCode = state.TaskStatus;

         try
         {
            if (result.StatusCode == TaskStatus.Completed)
            {
               result.Scanners = state.Scanners;
            }
            currentSession.ThrowSessionException();
         }
         catch (Exception ex)
         {
            result.StatusCode = TaskStatus.Error;
            UpdateResultFromException(result, ex);
         }

         return result;
      }

      MultipageIDResult GetMultipageStatus(string sessionID, string tokenID, Session.MultipageAsyncState state)
      {
         MultipageIDResult result = new MultipageIDResult { Version = ToolkitVersion };
         result.SessionID = sessionID;
         result.TokenID = tokenID;
         result.StatusCode = state.TaskStatus;
         try
         {
            result.FileType = state.FileType;
            result.NumberOfPages = state.NumberOfPages;
            result.NumberOfProcessedPages = state.NumberOfProcessedPages;
            result.ImageID = state.ImageID;
            // The file size is read only on completion, since the file is still being written
            // until then.
            if (result.StatusCode == TaskStatus.Completed)
            {
               result.FileSize = currentSession.GetImageSize(result.ImageID);
            }
            currentSession.ThrowSessionException();
         }
         catch (Exception ex)
         {
            result.StatusCode = TaskStatus.Error;
            UpdateResultFromException(result, ex);
         }
         return result;
      }

      PrepareUpdateResult GetAutoUpdateStatus(string sessionID, string tokenID, AutoUpdateAsyncState state)
      {
         PrepareUpdateResult result = new PrepareUpdateResult()
         {
            Version = ToolkitVersion,
            SessionID = sessionID,
            TokenID = tokenID,
            StatusCode = state.TaskStatus,
            Progress = state.Progress
         };

         // Only a faulted update copies the error; its Progress is kept alongside.
         if (result.StatusCode == TaskStatus.Error)
            UpdateResultFromException(result, state.Error);

         return result;
      }

      #region IAnnotationService methods

      /// <summary>
      /// The job argument is unused. The mode applies to the whole session.
      /// </summary>
      public Result SetAnnotationMode(string session, string job, string annotations)
      {
         Result result = new Result();
         lock (lockObject)
         {
            try
            {
               VerifySession(session);
               // The mode remains set on the session for later image streams. GetImageStreamByID
               // overwrites it on every call.
               currentSession.AnnotationMode = annotations;
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }
         }
         return result;
      }

      public AnnotationsResult GetAnnotations(string session, string job, string imageid)
      {
         AnnotationsResult result = new AnnotationsResult();
         lock (lockObject)
         {
            WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, string.Format("GetAnnotations: scanJobID={0}, imageNumberOrID={1}", job, imageid));
            result.Version = ToolkitVersion;
            try
            {
               string sessionID = SessionHelper.GetSessionIDFromJobID(job);
               result.SessionID = sessionID;
               VerifySession(sessionID);

               // Session ID comes from the job. The session argument is passed through only to the
               // session call.
               ImageInformation imageInformation = currentSession.GetAnnotations(session,
                                                                                 job,
                                                                                 imageid);

               // had to bypass the imageinformation object
               result.ImageID = imageInformation.ImageUrl;
               if (imageInformation.Annotations != null)
               {
                  result.Annotations = imageInformation.Annotations.Annotations;
               }
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }

      public AnnotationsResult EditAnnotations(string session, string job, string imageid, AnnotationSettings settings)
      {
         AnnotationsResult result = new AnnotationsResult();
         lock (lockObject)
         {
            WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, string.Format("EditAnnotations: scanJobID={0}, imageNumberOrID={1}", job, imageid));
            result.Version = ToolkitVersion;

            try
            {
               string sessionID = SessionHelper.GetSessionIDFromJobID(job);
               result.SessionID = sessionID;
               VerifySession(sessionID);

               ImageInformation imageInformation = currentSession.EditAnnotations(session,
                                                                                  job,
                                                                                  imageid,
                                                                                  settings);

               // had to bypass the imageinformation object
               result.ImageID = imageInformation.ImageUrl;       
               // image id changes if annotations are added so check for that
               if(string.IsNullOrWhiteSpace(result.ImageID) || Path.IsPathRooted(result.ImageID))
               {
                  result.ImageID = imageid;
               }

               if(imageInformation.Annotations != null)
               {
                  result.Annotations = imageInformation.Annotations.Annotations;
               }
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }
            finally
            {
               // Runs on success and on failure, so the caller always receives an Annotations
               // array, which is empty rather than null when nothing was found.
               if (result.Annotations == null)
               {
                  result.Annotations = new AnnotationItemSettings[0];
               }
            }

            return result;
         }
      }

      #endregion

      #region IScanService2 overloads

      /// <summary>
      /// Gets image stream for a specified image.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used to getting image stream.</param>
      /// <param name="imageID">Image ID.</param>
      /// <param name="fileType">Destination file type.</param>
      /// <param name="compression">Destination file compression.</param>
      /// <param name="width">Destination file width.</param>
      /// <param name="height">Destination file height.</param>
      /// <param name="annotations">(optional) a filter string for filtering annotations in the output image.
      /// Set to an empty string or null to return all annotations (Default Behavior).
      /// Set to '-all' to return no annotations
      /// Set to '-type=email,red-dot' to return only email and red-dot annotations.</param>
      /// <returns>
      /// The result of the operation. In case of failure
      /// <see cref="Status">Status</see>
      /// contains failure details.
      /// </returns>
      public ImageStreamAndFileType GetImageStreamByID(string sessionID,
                                                       string imageID,
                                                       FileType fileType,
                                                       ImageCompression compression,
                                                       uint width,
                                                       uint height,
                                                       string annotations)
      {
         lock (lockObject)
         {
            WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1,
                                        "GetImageStreamByID: sessionID=" + sessionID + ", imageID=" + imageID + ", annotations=" + (annotations ?? "null"));

            VerifySession(sessionID);

            // A null or empty value means all annotations. The value stays on the session after
            // this call.
            currentSession.AnnotationMode = annotations;

            return currentSession.GetImageStream(imageID, fileType, compression, width, height, false);
         }
      }
      #endregion
      #region IScanService3 overloads
      /// <summary>
      /// Gets multipage identifier that can be used along with GetImageStreamByID() to retrieve multipage file
      /// </summary>
      /// <param name="sessionID">Id of the session used for obtaining imageID from other component</param>
      /// <param name="idList">List of Image identifiers</param>
      /// <param name="fileType">Destination files type (mTIFF or PDF)</param>
      /// <returns>
      /// The result of the operation. In case of failure
      /// <see cref="Status">Status</see>
      /// contains failure details.
      /// </returns>
      public MultipageIDResult GetMultipageID(string sessionID, string[] idList, FileType fileType)
      {
         lock (lockObject)
         {
            WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, string.Format("GetMultipageID: sessionID={0}, idList={1}, fileType={2}", sessionID, idList, fileType));
            MultipageIDResult result = new MultipageIDResult { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);
               // Set to Running before any check, and replaced by Faulted if a check throws.
               result.StatusCode = TaskStatus.InProgress;

               if (currentSession.IsAsyncOperationInProgress())
               {
                  throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
               }

               if (!IsMultipage(fileType))
               {
                  throw new ISISWebException(ISISWebErrorCode.UnsupportedFileType);
               }

               string imageID;
               result.TokenID = currentSession.GetMultipageID(idList, fileType, out imageID);
               result.ImageID = imageID;
               // The cast relies on GetMultipageID returning a multipage token.
               Session.MultipageAsyncState mpState = (Session.MultipageAsyncState)currentSession.GetAsyncState(result.TokenID);
               result.StatusCode = mpState.TaskStatus;
               result.NumberOfPages = mpState.NumberOfPages;
               result.NumberOfProcessedPages = mpState.NumberOfProcessedPages;
               // Replaces the ID from the out parameter with the one the state holds.
               result.ImageID = mpState.ImageID;
               if (mpState.TaskStatus == TaskStatus.Completed)
               {
                  result.FileSize = currentSession.GetImageSize(mpState.ImageID);
               }
               currentSession.ThrowSessionException();
            }
            catch (Exception ex)
            {
               result.StatusCode = TaskStatus.Error;
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }
      #endregion

      #region IScanService4 overloads
      public Stream GetMultipartFormData(string sessionID, string imageID, string multiPartBoundary)
      {
         lock (lockObject)
         {
            WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1,
               $"GetMultipartFormData: sessionID={sessionID}, imageID={imageID}, boundary={multiPartBoundary}");

            // This result is never returned; failures are thrown to the caller.
            ImageStringResult result = new ImageStringResult();
            VerifySession(sessionID);
            return currentSession.GetMultipartFormData(imageID, multiPartBoundary);
         }
      }
      #endregion
      
      #region IScanService6 overloads
      /// <summary>
      /// Gets the next chunk of data for a specific Image.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used.</param>
      /// <param name="imageID">ID of the Image.</param>
      /// <param name="offset">Offset in characters.</param>
      /// <param name="size">Size in characters</param>
      /// <param name="dataEncoding">Data encoding.</param>
      /// <returns>Data starting from offset up to size size represented by DataEncoding.</returns>
      public ImageStringResult GetImageDataString(string sessionID, string imageID, int offset,
                                                  int size, DataEncoding dataEncoding)
      {
         lock (lockObject)
         {
            WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1,
                                        $"GetImageDataString: sessionID={sessionID}, imageID={imageID}, offset={offset}, size={size}, dataEncoding={dataEncoding}");
            ImageStringResult result = new ImageStringResult { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);

               result.ImageID = imageID;
               result.DataEncoding = dataEncoding;
               result.Data = currentSession.GetImageDataString(imageID, offset, size, dataEncoding);
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }
      #endregion

      public void ExeStart(int startCount)
      {
         lock (lockObject)
         {
            // If we are running web capture in a temporary directory, then delete it.

            string rootDir = Common.GetRootDirectory();

            // Deletes the root directory only when its path is longer than 20 characters and
            // contains Common.RootPathPart. Any other path throws instead, so a short or
            // unexpected path is never removed recursively.
            if (rootDir.Length > 20 && rootDir.Contains(Common.RootPathPart))
            {
               try
               {
                  // Deletes recursively. Only IOException is swallowed; any other exception from
                  // the delete still reaches the caller.
                  Directory.Delete(rootDir, true);
               }
               catch (IOException)
               {
                  // eat any errors that come from not being able to delete the directory
               }
            }
            else
            {
               throw new ApplicationException("Could not clear web toolkit settings, " +
                     "directory might have moved.  May need to fix code to check the proper directory name.");
            }
         }
      }

      public ScanResult CreateImportJob(string sessionID, ImportData importData)
      {
         return CreateJob(sessionID, () =>
         {
            return this.currentSession.CreateImportJob(importData);
         });
      }

      public ImageStreamAndFileType GetImportedFileStream(string session, string job)
      {
         lock (lockObject)
         {
            WebToolkitTracer.TraceInformation("GetImportedFileStream({0})", job);
            this.VerifySession(session);
            return this.currentSession.GetImportedFileStream(job);
         }
      }

      public string GetImportedFileContentType(string session, string job)
      {
         lock (lockObject)
         {
            WebToolkitTracer.TraceInformation("GetImportedFileContentType({0})", job);
            this.VerifySession(session);
            return this.currentSession.GetImportedFileContentType(job);
         }
      }

      public FiltersConfigurationResult GetFiltersConfiguration(string session)
      {
         // This needs no session: the session ID is echoed back and the default filter settings
         // are returned.
         IPProcessor ipProc = new IPProcessor();
         return new FiltersConfigurationResult
         {
            Version = this.ToolkitVersion,
            SessionID = session,
            FilterSettings = ipProc.GetDefaultFiltersSettings(),
         };
      }

      #region IAutoUpdateManager methods

      /// <summary>
      /// Checks for update.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used to check for update.</param>
      /// <param name="settings">Auto update settings.</param>
      /// <returns>
      /// The result of the operation. In case of failure
      /// <see cref="Status">Status</see>
      /// contains failure details.
      /// </returns>
      public CheckUpdateResult CheckUpdate(string sessionID, UpdateSettings settings)
      {
         // The update methods use this object's session under its lock, as the other methods do.
         TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("CheckUpdate: sessionID={0}", sessionID));

         CheckUpdateResult result;

         try
         {
            lock (lockObject)
            {
               VerifySession(sessionID);
               result = currentSession.CheckUpdate(settings);
            }
         }
         catch (Exception ex)
         {
            result = new CheckUpdateResult() { SessionID = sessionID, Version = ToolkitVersion };
            UpdateResultFromException(result, ex);
         }

         return result;
      }

      /// <summary>
      /// Prepares for update.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used to prepare update.</param>
      /// <param name="settings">Auto update settings.</param>
      /// <returns>
      /// The result of the operation. In case of failure
      /// <see cref="Status">Status</see>
      /// contains failure details.
      /// </returns>
      public PrepareUpdateResult PrepareUpdate(string sessionID, UpdateSettings settings)
      {
         TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("PrepareUpdate: sessionID={0}", sessionID));

         PrepareUpdateResult result;

         try
         {
            lock (lockObject)
            {
               VerifySession(sessionID);
               result = currentSession.PrepareUpdate(settings);
            }
         }
         catch (Exception ex)
         {
            result = new PrepareUpdateResult() { SessionID = sessionID, Version = ToolkitVersion, StatusCode = TaskStatus.Error };
            UpdateResultFromException(result, ex);
         }

         return result;
      }

      /// <summary>
      /// Starts update.
      /// </summary>
      /// <param name="sessionID">ID of session that will be used to start update.</param>
      /// <param name="settings">Start auto update settings.</param>
      /// <returns>
      /// The result of the operation. In case of failure
      /// <see cref="Status">Status</see>
      /// contains failure details.
      /// </returns>
      public Result StartUpdate(string sessionID, StartUpdateSettings settings)
      {
         TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1, string.Format("StartUpdate: sessionID={0}", sessionID));

         Result result;

         try
         {
            lock (lockObject)
            {
               VerifySession(sessionID);
               // CloseCurrentSession is handed over so that the update can end the session itself.
               result = currentSession.StartUpdate(settings, CloseCurrentSession);
            }
         }
         catch (Exception ex)
         {
            result = new Result() { SessionID = sessionID, Version = ToolkitVersion };
            UpdateResultFromException(result, ex);
         }

         return result;
      }
      #endregion
      public UseThunkResult GetUseThunk(string sessionID)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1,
                                   string.Format("GetUseThunk: sessionID={0}", sessionID));
            UseThunkResult result = new UseThunkResult { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);

               if (currentSession.IsAsyncOperationInProgress())
               {
                  throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
               }

               result.UseThunk = currentSession.GetUseThunk();
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }

      public Result SetUseThunk(string sessionID, bool value)
      {
         lock (lockObject)
         {
            TraceHelper.TraceEvent(WebToolkitTracer, TraceEventType.Verbose, _userSid, 1,
                                   string.Format("SetUseThunk: sessionID={0}, value={1}", sessionID, value));
            Result result = new Result { Version = ToolkitVersion };
            try
            {
               result.SessionID = sessionID;
               VerifySession(sessionID);

               if (currentSession.IsAsyncOperationInProgress())
               {
                  throw new ISISWebException(ISISWebErrorCode.InvalidWebToolkitState);
               }

               currentSession.SetUseThunk(value);
            }
            catch (Exception ex)
            {
               UpdateResultFromException(result, ex);
            }

            return result;
         }
      }
   }
}
