/*
 * Keeps one client's session together: the loaded scanner driver, the jobs, the image IDs in an
 * ImageManager, and the asynchronous operations, each stored under a token in the states map.
 * StartAsync registers a state and runs the work on a background thread of the session's culture,
 * so a client starts a call and then polls GetAsyncState with the returned token. Dialogs go
 * through OnUIThread to the top-most window that Common.InitUIThread creates. Scanner and tag
 * calls go through Driver(), which throws DriverNotLoadedError until LoadDriver succeeds. Page
 * calls turn page numbers or image IDs into files, let the job process them, and register each
 * result as a new image ID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PixTools;
using PixTools.Annotation;
using PixTools.PixCore;
using PixTools.PixImaging;
using PixTools.PixScan;
using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebToolkit.Annotations;
using Renrilio.Torravo.WebToolkit.AutoUpdate;
using Renrilio.Torravo.WebToolkit.Imprinter;

namespace Renrilio.Torravo.WebToolkit
{
   /// <summary>
   /// One client session: its scanner, its jobs and their images, and its asynchronous operations.
   /// Operations that take time return a token; GetAsyncState gives the state behind it.
   /// </summary>
   public class Session
   {
      #region Async states

      /// <summary>
      /// State of one asynchronous operation.
      /// </summary>
      public class AsyncState
      {
         /// <summary>
         /// Stored by the base class; ScanJobAsyncState overrides only the getter, so values that
         /// AddState or StartAsync assign to a job state are never read back.
         /// </summary>
         public virtual TaskStatus TaskStatus { get; set; }
      }

      /// <summary>
      /// State of a scan or import job, read live from the job; the job ID is its token.
      /// </summary>
      public class ScanJobAsyncState : AsyncState
      {
         /// <summary>
         /// The job itself is held, so status and image count are read live at each poll and
         /// nothing here has to be kept up to date.
         /// </summary>
         readonly IJob job;

         internal ScanJobAsyncState(IJob job)
         {
            this.job = job;
         }

         public override TaskStatus TaskStatus
         {
            get { return job.Status; }
         }

         /// <summary>
         /// Reports the job's processed-image count under the scan-facing name the client reads.
         /// </summary>
         public int NumberOfScannedImages
         {
            get { return job.NumberOfProcessedImages; }
         }
      }

      /// <summary>
      /// GetMultipageID sets ImageID right after the multipage file is created. The session passes
      /// itself and this token to the multipage manager, and nothing in this class sets the other
      /// members.
      /// </summary>
      public class MultipageAsyncState : AsyncState
      {
         public FileType FileType { get; set; }
         public int NumberOfPages { get; set; }
         public int NumberOfProcessedPages { get; set; }
         public string ImageID { get; internal set; }
      }

      /// <summary>
      /// Carries only a status; LoadScanner sets it to Cancelled when no scanner name is found or
      /// chosen.
      /// </summary>
      public class LoadScannerAsyncState : AsyncState
      {
      }

      /// <summary>
      /// Filled by GetScannerList: every name the driver reports counts as connected, and
      /// UndetectedDevices is always an empty array.
      /// </summary>
      public class ScannerListAsyncState : AsyncState
      {
         public string[] ConnectedDevices { get; internal set; }
         public string[] UndetectedDevices { get; internal set; }
      }

      /// <summary>
      /// Second form of the scanner list, filled by GetScannerList with one entry per scanner name.
      /// </summary>
      public class ScannerListV2AsyncState : AsyncState
      {
         public ScannerBaseInfo[] Scanners { get; internal set; }
      }

      #endregion

      #region Fields

      /// <summary>
      /// Setting names, stored per application license, application name and user SID; LoadDriver
      /// writes the last scanner and Get/SetUseThunk use the thunk flag.
      /// </summary>
      const string LastScannerSetting = "LastScanner";
      const string UseThunkSetting = "UseThunk";
      /// <summary>
      /// Token to state. A job's ID doubles as its token, and update tokens live here too; every
      /// access locks this dictionary.
      /// </summary>
      readonly Dictionary<string, AsyncState> states = new Dictionary<string, AsyncState>();
      /// <summary>
      /// Job ID to job, guarded by locking the dictionary itself; EndScanJob and EndSession remove
      /// entries.
      /// </summary>
      readonly Dictionary<string, IJob> jobs = new Dictionary<string, IJob>();
      /// <summary>
      /// Maps image IDs to their files, jobs and pages; each processed result and each multipage
      /// file gets an ID here.
      /// </summary>
      readonly ImageManager images = new ImageManager();
      readonly string userSid;
      readonly HostConfiguration hostConfiguration;
      /// <summary>
      /// TimeSpan.Zero means no timeout; the State getter skips the check in that case.
      /// </summary>
      readonly TimeSpan idleTimeout;
      /// <summary>
      /// Updated only by the State getter, so only reads of State count as activity.
      /// </summary>
      DateTime lastAccess = DateTime.UtcNow;
      SessionState state = SessionState.Active;
      /// <summary>
      /// Incremented before each new or cloned job, so the first job of a session gets number 1.
      /// </summary>
      int jobNumber;
      ScanDriver driver;
      IImprinterConfig imprinter;
      /// <summary>
      /// Collects the XML parts between Begin and AppendLast; UnloadScanner discards it.
      /// </summary>
      StringBuilder pendingSettings;

      #endregion

      #region Constructor

      /// <summary>
      /// Creates a session. Outside test mode the security warning is shown first, and a refusal
      /// gives UserDeniedAccess.
      /// </summary>
      /// <param name="idleTimeoutMinutes">Minutes without a call after which the session expires; 0 never.</param>
      /// <param name="customize">Company folder of a custom security warning (secwarn.dll).</param>
      public Session(string locale, uint idleTimeoutMinutes, bool testMode, string userSid, string customize,
                     WarnOption warnDisableOption, HostConfiguration hostConfiguration)
      {
         // ID, culture and timeout are set before the warning, so the warning is shown in the
         // session's culture.
         SessionID = SessionHelper.CreateNewSessionID();
         // A null or empty locale takes the current UI culture; any other name goes to
         // CultureInfo.GetCultureInfo, which throws for an unknown culture.
         CultureInfo = string.IsNullOrEmpty(locale) ? CultureInfo.CurrentUICulture : CultureInfo.GetCultureInfo(locale);
         // 0 minutes gives TimeSpan.Zero, which the State getter treats as never expiring.
         idleTimeout = TimeSpan.FromMinutes(idleTimeoutMinutes);
         this.userSid = userSid;
         this.hostConfiguration = hostConfiguration;

         // Test mode skips the warning. Any result other than OK throws, so a refused session is
         // never returned to the caller.
         if (!testMode && new SecurityWarningManager(userSid, WebToolkit.WebToolkitTracer)
                             .Show(customize, CultureInfo, warnDisableOption) != DialogResult.OK)
         {
            throw new ISISWebException(ISISWebErrorCode.UserDeniedAccess);
         }
      }

      #endregion

      #region Properties

      public string SessionID { get; }

      public CultureInfo CultureInfo { get; }

      /// <summary>
      /// Reading the state counts as a call: it expires the session once the idle timeout has
      /// passed since the previous one.
      /// </summary>
      public SessionState State
      {
         get
         {
            // With a 30-minute timeout, a read 31 minutes after the previous one returns Expired.
            // Nothing in this class sets the state back to Active afterwards.
            if (idleTimeout > TimeSpan.Zero && DateTime.UtcNow - lastAccess > idleTimeout)
               state = SessionState.Expired;
            // Refreshed even on the read that expires the session.
            lastAccess = DateTime.UtcNow;
            return state;
         }
      }

      /// <summary>
      /// Error of the last asynchronous operation (or a dialog a remote session met); cleared when
      /// the next one starts.
      /// </summary>
      public Exception SessionException { get; set; }

      public string ScannerModel { get; private set; }

      public string ScannerConnection { get; private set; }

      /// <summary>
      /// Annotations kept in image streams: null or "" all, "-all" none, "-type=a,b" those types.
      /// </summary>
      public string AnnotationMode { get; set; }

      public bool UseHardwareBarcodeDetection { get; set; } = true;

      /// <summary>
      /// Colour format of the loaded scanner, set through its samples-per-pixel and bits-per-sample tags.
      /// </summary>
      public PixColorFormat ColorFormat
      {
         // Throws DriverNotLoadedError when no scanner is loaded.
         get { return Driver().ColorFormat.ToPixColorFormatEnum(); }
         set
         {
            // Empty means the format has no samples/bits pair, and it is rejected before either
            // tag changes.
            PixTools.ColorFormat format = value.ToColorFormat();
            if (format == PixTools.ColorFormat.Empty)
               throw new ISISWebException(ISISWebErrorCode.ParameterOutOfRangeError);
            // Written as two separate tags, samples first; if the second write fails, the first
            // stays applied.
            Driver().SetTag(new TagInt(TagId.SamplesPerPixel, format.SamplesPerPixel));
            Driver().SetTag(new TagInt(TagId.BitsPerSample, format.BitsPerSample));
         }
      }

      public IEnumerable<PixColorFormat> AvailableColorFormats
      {
         get
         {
            // A format is offered when its samples-per-pixel and its bits-per-sample each appear
            // among the driver's choices; the two lists are checked separately, not as pairs.
            IList samples = Driver().GetChoice(TagId.SamplesPerPixel).Values;
            IList bits = Driver().GetChoice(TagId.BitsPerSample).Values;
            // ToArray runs the query now, while the driver's choice lists are in hand, instead of
            // at each later enumeration.
            return Enum.GetValues(typeof(PixColorFormat)).Cast<PixColorFormat>()
                       .Select(c => new { c, f = c.ToColorFormat() })
                       .Where(x => x.f != PixTools.ColorFormat.Empty && samples.Contains(x.f.SamplesPerPixel) && bits.Contains(x.f.BitsPerSample))
                       .Select(x => x.c).ToArray();
         }
      }

      #endregion

      #region Session and async states

      /// <summary>
      /// Ends every job, unloads the scanner and deletes the session's storage.
      /// </summary>
      public void EndSession(bool closeWindows)
      {
         // The scanner is unloaded first, optionally closing its dialogs, so nothing uses the
         // driver while the jobs end.
         UnloadScanner(closeWindows);
         IJob[] ended;
         // The jobs are copied and cleared under the lock and ended outside it, so End never runs
         // while the jobs lock is held.
         lock (jobs)
         {
            ended = jobs.Values.ToArray();
            jobs.Clear();
         }
         foreach (IJob job in ended)
            job.End();
         // Removes every token, including job and update tokens; later polls give
         // TokenInvalidError.
         lock (states)
            states.Clear();
         // Storage is deleted only after every job has ended.
         SessionHelper.DeleteSessionStorage(SessionID);
      }

      public void ThrowSessionException()
      {
         // Rethrows the error stored by the last failed asynchronous operation; nothing happens
         // when there is none.
         if (SessionException != null)
            throw SessionException;
      }

      public AsyncState GetAsyncState(string tokenID)
      {
         lock (states)
         {
            AsyncState asyncState;
            // The null check is needed because Dictionary.TryGetValue throws ArgumentNullException
            // for a null key; a null or unknown token becomes TokenInvalidError instead.
            if (tokenID != null && states.TryGetValue(tokenID, out asyncState))
               return asyncState;
         }
         throw new ISISWebException(ISISWebErrorCode.TokenInvalidError);
      }

      public bool IsAsyncOperationInProgress()
      {
         // Job states read their job's live status, so a running scan counts as in progress here.
         lock (states)
            return states.Values.Any(s => s.TaskStatus == TaskStatus.InProgress);
      }

      void AddState(string tokenID, AsyncState asyncState)
      {
         // Starting any operation clears the previous error, so an older failure is no longer
         // reported once a new operation begins.
         SessionException = null;
         // Set before the state is stored, so a poll right after registration sees InProgress.
         asyncState.TaskStatus = TaskStatus.InProgress;
         lock (states)
            states[tokenID] = asyncState;
      }

      /// <summary>
      /// Runs work on a thread of the session's culture; an exception becomes the session exception.
      /// </summary>
      string StartAsync(AsyncState asyncState, Action work)
      {
         // The token is registered before the thread starts, so the caller can poll it right away.
         string tokenID = SessionHelper.CreateTokenID();
         AddState(tokenID, asyncState);
         Common.CreateThread(CultureInfo, unused =>
         {
            try
            {
               work();
               // The work may already have set Cancelled; only a state still InProgress becomes
               // Completed.
               if (asyncState.TaskStatus == TaskStatus.InProgress)
                  asyncState.TaskStatus = TaskStatus.Completed;
            }
            catch (Exception ex)
            {
               // Any exception is traced, then stored as the session exception, and the token
               // reports Error. The thread is a background thread, so it does not keep the process
               // alive.
               WebToolkitTracer.TraceEvent(TraceEventType.Error, 1, ex.ToString());
               SessionException = ex;
               asyncState.TaskStatus = TaskStatus.Error;
            }
         }).Start();
         return tokenID;
      }

      static void OnUIThread(Action<IWin32Window> action)
      {
         // Runs the action on the UI thread with the top-most window as owner. The call blocks
         // until the action finishes, and the action runs directly when the caller is already on
         // that thread.
         TopMostForm owner = Common.GetTopMostWindow();
         if (owner.InvokeRequired)
            owner.Invoke(new MethodInvoker(() => action(owner)));
         else
            action(owner);
      }

      #endregion

      #region Scanner

      ScanDriver Driver()
      {
         // Guard used by every scanner and tag call.
         if (driver == null)
            throw new ISISWebException(ISISWebErrorCode.DriverNotLoadedError);
         return driver;
      }

      /// <summary>
      /// Loads the scanner last used by the application, or the one chosen from a list.
      /// </summary>
      public virtual string LoadScanner(LoadScannerOption loadScannerOption)
      {
         // The state is captured in the work so the lambda can mark it Cancelled.
         var loadState = new LoadScannerAsyncState();
         return StartAsync(loadState, () =>
         {
            // Only UseLastConfiguration reads the stored scanner; every other option goes straight
            // to the chooser.
            string name = loadScannerOption != LoadScannerOption.UseLastConfiguration ? null
               : Settings.TryGetApplicationSetting(CCL.Instance.ApplicationLicense, CCL.Instance.ApplicationName, userSid, LastScannerSetting);
            // A missing stored name (null) also falls back to the chooser.
            name = name ?? ChooseScanner(ScanDriver.GetScannerNames());
            // No name means the dialog was cancelled, which StartAsync leaves as Cancelled instead
            // of Completed.
            if (name == null)
               loadState.TaskStatus = TaskStatus.Cancelled;
            else
               LoadDriver(name);
         });
      }

      public string LoadScannerByName(string scannerName)
      {
         // Loads the given name directly, without a chooser or the stored name.
         return StartAsync(new LoadScannerAsyncState(), () => LoadDriver(scannerName));
      }

      void LoadDriver(string name)
      {
         // The current scanner is unloaded first, so a failing load leaves the session with no
         // scanner rather than the old one.
         UnloadScanner(false);
         ScanDriver loaded = ScanDriver.Load(name);
         // The factory may return null for a scanner without an imprinter, and ?. then skips
         // initialisation.
         imprinter = ImprinterConfigFactory.Create(loaded);
         imprinter?.InitializeTags(loaded, hostConfiguration ?? new HostConfiguration());
         // Assigned only after the load and imprinter setup succeed.
         driver = loaded;
         ScannerModel = loaded.ScannerName;
         ScannerConnection = loaded.IsisDriver.DriverInfo.Name;
         // The name is stored as the last scanner only after a successful load.
         Settings.SetApplicationSetting(CCL.Instance.ApplicationLicense, CCL.Instance.ApplicationName, userSid, LastScannerSetting, name);
      }

      /// <summary>
      /// Shows the scanners on the UI thread; null when the dialog is cancelled or closed.
      /// </summary>
      static string ChooseScanner(string[] names)
      {
         // Builds a modal list dialog on the UI thread with the first name preselected; with no
         // names, or when the dialog is closed without OK, the result is null.
         string chosen = null;
         OnUIThread(owner =>
         {
            using (var form = new Form { Text = "Scanner", Width = 320, Height = 240, StartPosition = FormStartPosition.CenterScreen })
            {
               var list = new ListBox { Dock = DockStyle.Fill };
               list.Items.AddRange(names);
               list.SelectedIndex = names.Length > 0 ? 0 : -1;
               var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
               form.Controls.Add(list);
               form.Controls.Add(ok);
               form.AcceptButton = ok;
               if (form.ShowDialog(owner) == DialogResult.OK)
                  chosen = list.SelectedItem as string;
            }
         });
         return chosen;
      }

      public string GetScannerList<T>() where T : AsyncState, new()
      {
         // The caller's type chooses the result form; a type that is neither list state still gets
         // a token and a status.
         T list = new T();
         return StartAsync(list, () =>
         {
            string[] names = ScanDriver.GetScannerNames();
            var v1 = list as ScannerListAsyncState;
            if (v1 != null)
            {
               v1.ConnectedDevices = names;
               // Every name the driver reports is listed as connected, so this list is always
               // empty.
               v1.UndetectedDevices = new string[0];
            }
            var v2 = list as ScannerListV2AsyncState;
            if (v2 != null)
            {
               // ProductionMode is true for every scanner when the application license is valid,
               // otherwise only for scanners with their own valid license.
               v2.Scanners = names.Select(n => new ScannerBaseInfo
               {
                  ScannerName = n,
                  Connected = true,
                  ProductionMode = CCL.Instance.ValidApplicationLicense || CCL.Instance.ValidLicenseForScanner(n)
               }).ToArray();
            }
         });
      }

      /// <summary>
      /// Unloads the scanner; closeWindows also closes the scanner dialogs that are open.
      /// </summary>
      public void UnloadScanner(bool closeWindows)
      {
         // Closes every modal form open on the UI thread, not only the scanner's, before the
         // references are cleared.
         if (closeWindows)
         {
            OnUIThread(owner =>
            {
               foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                  form.Close();
            });
         }
         // Only the references are cleared here; later scanner calls throw DriverNotLoadedError.
         driver = null;
         imprinter = null;
         pendingSettings = null;
         ScannerModel = null;
         ScannerConnection = null;
      }

      public virtual string ShowScannerUI()
      {
         // Read before the thread starts, so a missing scanner throws synchronously and the dialog
         // uses the driver loaded at call time.
         ScanDriver shown = Driver();
         var uiState = new AsyncState();
         return StartAsync(uiState, () => OnUIThread(owner =>
         {
            // A dialog that returns false makes the token report Cancelled.
            if (!shown.ShowSetupDialog(owner))
               uiState.TaskStatus = TaskStatus.Cancelled;
         }));
      }

      public string GetScannerSettings()
      {
         return Driver().Settings;
      }

      /// <summary>
      /// Settings may come in parts: Begin starts them, Append adds, AppendLast adds and applies.
      /// </summary>
      public void SetScannerSettings(SetScannerSettingsOption settingsOption, string xml)
      {
         // Checked first, so without a scanner nothing is buffered.
         ScanDriver target = Driver();
         // Begin, or a part with no buffer, starts fresh. Example: Begin "<a", Append "b/",
         // AppendLast ">" applies "<ab/>".
         if (settingsOption == SetScannerSettingsOption.Begin || pendingSettings == null)
            pendingSettings = new StringBuilder();
         pendingSettings.Append(xml);
         if (settingsOption == SetScannerSettingsOption.AppendLast)
         {
            string settings = pendingSettings.ToString();
            // The buffer is dropped before applying, so a setter that throws still ends the
            // sequence.
            pendingSettings = null;
            target.Settings = settings;
         }
      }

      #endregion

      #region Tags

      /// <summary>
      /// The int is cast to TagId and must exist on the loaded driver; otherwise the call gives
      /// TagNotFoundError.
      /// </summary>
      TagId CheckTag(int tagID)
      {
         if (!Driver().TagExists((TagId)tagID))
            throw new ISISWebException(ISISWebErrorCode.TagNotFoundError);
         return (TagId)tagID;
      }

      ITag GetTag(int tagID)
      {
         return Driver().GetTag(CheckTag(tagID));
      }

      void SetTagValue<T>(int tagID, object value, int index)
      {
         ITag tag = GetTag(tagID);
         // The type is checked against the tag's current first value; a null value fails the check
         // and gives IncorrectTagTypeError.
         if (!(tag.Value is T))
            throw new ISISWebException(ISISWebErrorCode.IncorrectTagTypeError);
         // The changed tag is written back as a whole, so the other values of a multi-value tag
         // keep what they had.
         tag.Values[index] = value;
         Driver().SetTag(tag);
      }

      public Type GetTagType(int tagID)
      {
         // Null when the tag has no value.
         return GetTag(tagID).Value?.GetType();
      }

      public int GetTagIntegerValue(int tagID, int index)
      {
         // The stored value is unboxed as int, so the tag's value at that index must be an int.
         return (int)GetTag(tagID).Values[index];
      }

      public string GetTagStringValue(int tagID)
      {
         return (string)GetTag(tagID).Value;
      }

      public Rational GetTagRationalValue(int tagID, int index)
      {
         return (Rational)GetTag(tagID).Values[index];
      }

      public IChoiceItem GetTagChoices(int tagID)
      {
         return Driver().GetChoice(CheckTag(tagID));
      }

      /// <summary>
      /// On a scanner with an imprinter the string is an endorser string and is translated for it.
      /// </summary>
      public void SetTagStringValue(int tagID, string value)
      {
         // While an imprinter is loaded, every string tag set this way goes through the endorser
         // translation, not only endorser tags.
         SetTagValue<string>(tagID, imprinter == null ? value : imprinter.TranslateEndorserString(value), 0);
      }

      public void SetTagIntegerValue(int tagID, int value, int index)
      {
         SetTagValue<int>(tagID, value, index);
      }

      public void SetTagRationalValue(int tagID, int numerator, int denominator, int index)
      {
         SetTagValue<Rational>(tagID, new Rational(numerator, denominator), index);
      }

      #endregion

      #region Jobs

      IJob GetJob(string jobID)
      {
         lock (jobs)
         {
            IJob job;
            // Same null guard as GetAsyncState; a null or unknown ID becomes JobInvalidError.
            if (jobID != null && jobs.TryGetValue(jobID, out job))
               return job;
         }
         throw new ISISWebException(ISISWebErrorCode.JobInvalidError);
      }

      string AddJob(IJob job)
      {
         // The job ID is also its token, so GetAsyncState on the job ID gives a ScanJobAsyncState;
         // AddState also clears SessionException.
         lock (jobs)
            jobs[job.JobID] = job;
         AddState(job.JobID, new ScanJobAsyncState(job));
         return job.JobID;
      }

      public string CreateScanJob(int numberOfPages, FileType fileType, ImageCompression imageCompression)
      {
         // Driver() is evaluated inside the argument list, so without a scanner the call throws
         // DriverNotLoadedError; the job number is already incremented by then.
         return AddJob(new ScanJob(SessionID, ++jobNumber, Driver(), numberOfPages, fileType, imageCompression,
                                   CultureInfo, UseHardwareBarcodeDetection));
      }

      public string CreateImportJob(ImportData importData)
      {
         // Import jobs need no scanner.
         return AddJob(new ImportJob(SessionID, ++jobNumber, CultureInfo, importData));
      }

      public int GetScanJobNumberOfScannedImages(string jobID)
      {
         return GetJob(jobID).NumberOfProcessedImages;
      }

      public void ThrowScanException(string jobID)
      {
         GetJob(jobID).ThrowException();
      }

      public void StopScanning(string jobID)
      {
         GetJob(jobID).Stop();
      }

      public void EndScanJob(string jobID)
      {
         // The job is removed from both maps only after End succeeds; if End throws, it stays
         // registered.
         GetJob(jobID).End();
         lock (jobs)
            jobs.Remove(jobID);
         lock (states)
            states.Remove(jobID);
      }

      public string CloneJob(string jobID)
      {
         // The clone gets the next job number and its own token.
         return AddJob(GetJob(jobID).Clone(++jobNumber));
      }

      /// <summary>
      /// Copies an image into the job as its next page and returns the ID of that page.
      /// </summary>
      public string CloneImage(string sourceImageID, string jobID)
      {
         // The source image may belong to another job; that job copies the image into the target,
         // and the new page is then processed with all defaults so it gets its own image ID.
         ImageFileData source = images.GetImageData(sourceImageID);
         int page = GetJob(source.JobID).CloneImage(source, GetJob(jobID), sourceImageID);
         return ProcessPage(jobID, page.ToString(CultureInfo.InvariantCulture), false, FileType.AutoDetect, ImageCompression.AutoDetect,
                            ImageRotation.Rotate0, 0, 0, 0, 0, false, null).ImageUrl;
      }

      ImportJob GetImportJob(string jobID)
      {
         // Import-only calls reject scan jobs with JobInvalidError.
         var job = GetJob(jobID) as ImportJob;
         if (job == null)
            throw new ISISWebException(ISISWebErrorCode.JobInvalidError);
         return job;
      }

      public ImageStreamAndFileType GetImportedFileStream(string job)
      {
         return GetImportJob(job).GetImportedFile();
      }

      public string GetImportedFileContentType(string job)
      {
         return GetImportJob(job).GetImportedFileContentType();
      }

      #endregion

      #region Images

      int PageNumber(string imageNumberOrID)
      {
         int page;
         // A numeric string is a page number; anything else is an image ID, whose page is used.
         return int.TryParse(imageNumberOrID, NumberStyles.Integer, CultureInfo.InvariantCulture, out page)
                   ? page : images.GetImageData(imageNumberOrID).ImageNumber;
      }

      /// <summary>
      /// The page as the job saved it, whatever its file type; null when there is none.
      /// </summary>
      string OriginalFile(string jobID, int page)
      {
         // Extensions are tried in a fixed order and the first existing file wins, so a TIFF is
         // taken before a JPEG of the same page.
         return new[] { FileType.Tiff, FileType.Jpeg, FileType.Png, FileType.Pdf, FileType.Jpeg2000 }
                   .Select(f => Common.GetInternalFilename(SessionID, jobID, page, false, Common.GetExtension(f)))
                   .FirstOrDefault(File.Exists);
      }

      /// <summary>
      /// Processes a page given by number or image ID and returns its information with ImageUrl
      /// set to the image ID of the result.
      /// </summary>
      public ImageInformation ProcessPage(string jobID, string imageNumberOrID, bool convertToBinary, FileType fileType,
                                          ImageCompression imageCompression, ImageRotation rotation, int brightness,
                                          int contrast, uint width, uint height, bool streamOnly, FilterSettings filters)
      {
         IJob job = GetJob(jobID);
         string sourceID = null, fileName = null;
         int page;
         // For a numeric page, fileName stays null and no source ID is passed.
         if (int.TryParse(imageNumberOrID, NumberStyles.Integer, CultureInfo.InvariantCulture, out page))
         {
            // The page as scanned is the first image of the page, so versions branch from it.
            string original = OriginalFile(jobID, page);
            // Each call registers the original again under a new ID; nothing is registered when no
            // original file exists.
            if (original != null)
               images.AddImage(null, images.GetNewImageID(), jobID, page, original, false);
         }
         else
         {
            // For an image ID, that image's file is what the job processes, and the image becomes
            // the parent of the result.
            ImageFileData data = images.GetImageData(imageNumberOrID);
            sourceID = data.ImageID;
            fileName = data.FileName;
            page = data.ImageNumber;
         }

         // Passes the job whether the application license is invalid, besides the request's
         // values.
         ImageInformation info = job.ProcessPage(page, fileName, convertToBinary, fileType, imageCompression, rotation, brightness,
                                                 contrast, width, height, !CCL.Instance.ValidApplicationLicense, streamOnly, filters);
         // The job returns a file path in ImageUrl. It is replaced by a new image ID registered
         // with the parent and the ModifiedImage flag.
         info.ImageUrl = images.AddImage(sourceID, images.GetNewImageID(), jobID, page, info.ImageUrl, info.ModifiedImage);
         return info;
      }

      /// <summary>
      /// The image of the ID, converted when a file type, compression or size is asked, with the
      /// annotations of AnnotationMode.
      /// </summary>
      public ImageStreamAndFileType GetImageStream(string imageID, FileType fileType, ImageCompression imageCompression,
                                                   uint width, uint height, bool streamOnly)
      {
         ImageFileData data = images.GetImageData(imageID);
         var io = new ObfuscateIO(SessionID);
         string source = data.FileName;
         // The temporary file sits next to the source and has a fresh token as its name, so
         // concurrent calls do not collide.
         string temp = Path.Combine(Path.GetDirectoryName(source), SessionHelper.CreateTokenID() + ".tmp");
         try
         {
            FileType sourceType;
            bool converted;
            using (var image = new PixImage(source, 0, io))
            {
               sourceType = Common.PixFileTypeToFileType(image.StorageInformation.FileType);
               ImageCompression sourceCompression = Common.PixCompressionToImageCompression(image.StorageInformation.OriginalCompressionSettings.Compression);
               // Any other type or compression, or any size, means a new file. Example: asking
               // Jpeg for an LZW TIFF keeps LZW as the unasked default, which Jpeg cannot hold, so
               // GetFileTypeAndCompression picks Jpeg.
               converted = (fileType != FileType.AutoDetect && fileType != sourceType) ||
                           (imageCompression != ImageCompression.AutoDetect && imageCompression != sourceCompression) || width != 0 || height != 0;
               if (converted)
               {
                  Common.GetFileTypeAndCompression(ref fileType, ref imageCompression, sourceType, sourceCompression);
                  using (var transformer = new PixImageTransformer())
                  {
                     // Scale factors are 0, so the width and height decide; if only one is given,
                     // the aspect ratio is kept.
                     Common.SetTransformScale(image, 0, 0, width, height, transformer);
                     using (PixImage scaled = image.Clone(transformer))
                     {
                        // The object Save returns is disposed at once; only the file on disk is
                        // used.
                        PixImageStorage.Save(scaled, (PixFileType)fileType, temp,
                                             new PixCompressionSettings(PixTools.ColorFormat.Empty, Common.ImageCompressionToPixCompression(imageCompression)),
                                             OpenFileMode.Create, io).Dispose();
                     }
                  }
                  source = temp;
               }
               else
               {
                  // Unconverted, the reply reports the source's own type.
                  fileType = sourceType;
               }
            }

            // Annotations travel in TIFF files only; they are rewritten when converted or filtered.
            AnnotationDocument annotations = sourceType == FileType.Tiff && fileType == FileType.Tiff &&
                                             (converted || !string.IsNullOrEmpty(AnnotationMode))
                                                ? LoadAnnotations(data.FileName, io) : null;
            // Annotations were loaded from the stored file, not the converted one, and a file
            // without readable annotations gives null and is sent unchanged.
            if (annotations != null)
            {
               // An unconverted source is copied first, so the stored file itself is never
               // rewritten.
               if (!converted)
                  File.Copy(source, temp);
               source = temp;
               // The filtered annotations are written into page 0 of the temporary file.
               PixImageAnnotationStorage.Save(FilterAnnotations(annotations), temp, 0, io);
               annotations.Dispose();
            }

            // Callers in this file cast the returned stream to MemoryStream, so it outlives the
            // file, which is closed here and then, when it is the temporary one, deleted.
            using (FileStream file = File.OpenRead(source))
               return new ImageStreamAndFileType { Stream = io.ObfuscateStream(file), FileType = fileType };
         }
         finally
         {
            // The temporary file is removed on success and on failure alike.
            if (File.Exists(temp))
               File.Delete(temp);
         }
      }

      static AnnotationDocument LoadAnnotations(string fileName, ObfuscateIO io)
      {
         try
         {
            // Only PixException is turned into null; other errors propagate.
            return PixImageAnnotationStorage.Load(fileName, 0, io);
         }
         catch (PixException)
         {
            return null;
         }
      }

      AnnotationDocument FilterAnnotations(AnnotationDocument document)
      {
         // "-all" removes every item; "-type=Text, Line" keeps only Text and Line, compared
         // without case. Any other mode keeps all.
         const string typePrefix = "-type=";
         string mode = AnnotationMode ?? string.Empty;
         string[] types = mode.StartsWith(typePrefix, StringComparison.OrdinalIgnoreCase)
                             ? mode.Substring(typePrefix.Length).Split(',').Select(t => t.Trim()).ToArray() : null;
         // Iterates a snapshot, since items are removed from the live collection. The document is
         // changed in place and returned.
         foreach (AnnotationItem item in document.Items.ToArray())
         {
            string type = AnnotationSettingsFactory.CreateAnnotationItemSettings(item).Type;
            if (mode.Equals("-all", StringComparison.OrdinalIgnoreCase) ||
                (types != null && !types.Contains(type, StringComparer.OrdinalIgnoreCase)))
               document.Items.Remove(item);
         }
         return document;
      }

      public long GetImageSize(string imageID)
      {
         // The stored file's size, which can differ from the stream GetImageStream returns after
         // conversion or annotation rewriting.
         return new FileInfo(images.GetImageData(imageID).FileName).Length;
      }

      /// <summary>
      /// A part of the image file, encoded; offset and size count characters of the encoded text.
      /// </summary>
      public string GetImageDataString(string imageID, int offset, int size, DataEncoding dataEncoding)
      {
         // Negative values are rejected; an offset beyond the text is not an error.
         if (offset < 0 || size < 0)
            throw new ISISWebException(ISISWebErrorCode.ParameterOutOfRangeError);
         // The whole image is encoded on every call, even when a small slice is asked for.
         byte[] data = ((MemoryStream)GetImageStream(imageID, FileType.AutoDetect, ImageCompression.AutoDetect, 0, 0, false).Stream).ToArray();
         string text;
         if (dataEncoding == DataEncoding.Base64)
            text = Convert.ToBase64String(data);
         else if (dataEncoding == DataEncoding.Base16)
            text = BitConverter.ToString(data).Replace("-", string.Empty);
         else
            throw new ISISWebException(ISISWebErrorCode.UnsupportedEncoding);
         // With 10 characters of text, offset 8 and size 5 give Substring(8, 2); an offset of 10
         // or more gives "".
         return offset >= text.Length ? string.Empty : text.Substring(offset, Math.Min(size, text.Length - offset));
      }

      public Stream GetMultipartFormData(string imageID, string boundary)
      {
         // No extra form fields; the image bytes are the only content.
         var formData = new MultiPartFormData(new Dictionary<string, string>(), boundary);
         formData.Save(((MemoryStream)GetImageStream(imageID, FileType.AutoDetect, ImageCompression.AutoDetect, 0, 0, false).Stream).ToArray());
         return formData.ResultStream;
      }

      /// <summary>
      /// Starts a multi-page file of the images; the token's state carries the file's image ID.
      /// </summary>
      public string GetMultipageID(string[] idList, FileType fileType, out string imageID)
      {
         // AutoDetect becomes TIFF.
         if (fileType == FileType.AutoDetect)
            fileType = FileType.Tiff;
         string tokenID = SessionHelper.CreateTokenID();
         var multipage = new MultipageAsyncState();
         // The state is registered before the manager receives the token, so it exists before any
         // progress on that token.
         AddState(tokenID, multipage);
         string fileName = new MultiPageManager().CreateMultipageFile(this, fileType, images.GetImageDatas(idList), tokenID);
         // Registered under the session ID instead of a job ID, with page -1, since the file
         // belongs to no single page.
         imageID = multipage.ImageID = images.AddImage(null, images.GetNewImageID(), SessionID, -1, fileName);
         return tokenID;
      }

      public ImageInformation GetAnnotations(string session, string job, string imageID)
      {
         // The image argument may be a page number or an image ID; PageNumber resolves both.
         return GetJob(job).GetAnnotations(PageNumber(imageID), imageID);
      }

      public ImageInformation EditAnnotations(string session, string job, string imageID, AnnotationSettings settings)
      {
         return GetJob(job).EditAnnotations(PageNumber(imageID), imageID, settings);
      }

      #endregion

      #region Automatic update and thunk

      public CheckUpdateResult CheckUpdate(UpdateSettings settings)
      {
         // Delegated to the update manager with the host configuration.
         return AutoUpdateManager.CheckUpdate(this, hostConfiguration, settings);
      }

      /// <summary>
      /// Starts the download of the update; GetStatus follows it through the returned token.
      /// </summary>
      public PrepareUpdateResult PrepareUpdate(UpdateSettings settings)
      {
         // Stored directly instead of through AddState, so SessionException is kept and the status
         // is whatever the manager reports.
         AutoUpdateAsyncState update = AutoUpdateManager.PrepareUpdate(this, hostConfiguration, settings);
         string tokenID = SessionHelper.CreateTokenID();
         lock (states)
            states[tokenID] = update;
         // Status and progress are those at the start; later values come through the token.
         return new PrepareUpdateResult
         {
            Version = Common.ToolkitVersion.ToString(),
            SessionID = SessionID,
            TokenID = tokenID,
            StatusCode = update.TaskStatus,
            Progress = update.Progress
         };
      }

      /// <summary>
      /// Starts the prepared setup and closes the session.
      /// </summary>
      public Result StartUpdate(StartUpdateSettings settings, Action closeSession)
      {
         // The token must lead to an update state; an unknown token gives TokenInvalidError before
         // the setup starts.
         AutoUpdateManager.StartUpdate(GetAsyncState(settings.TokenID) as AutoUpdateAsyncState);
         var result = new Result { Version = Common.ToolkitVersion.ToString(), SessionID = SessionID };
         // The result is built before the session is closed, since building it reads the session
         // ID.
         closeSession();
         return result;
      }

      /// <summary>
      /// Whether the 32-bit (thunk) worker is used; kept per application and user in the settings file.
      /// </summary>
      public bool GetUseThunk()
      {
         bool useThunk;
         // A missing or unreadable setting leaves useThunk false.
         bool.TryParse(Settings.TryGetApplicationSetting(CCL.Instance.ApplicationLicense, CCL.Instance.ApplicationName, userSid, UseThunkSetting), out useThunk);
         return useThunk;
      }

      public void SetUseThunk(bool value)
      {
         // Stored as "True" or "False", which bool.TryParse in GetUseThunk reads back.
         Settings.SetApplicationSetting(CCL.Instance.ApplicationLicense, CCL.Instance.ApplicationName, userSid, UseThunkSetting, value.ToString());
      }

      #endregion
   }
}
