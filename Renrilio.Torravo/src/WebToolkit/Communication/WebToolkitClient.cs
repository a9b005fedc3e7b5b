using Renrilio.InputAccel.RemoteAccess;
using System;
using System.Diagnostics;
using System.IO;

namespace Renrilio.Torravo.WebToolkit.Communication
{
    /// <summary>
    /// The Web Toolkit class.
    /// </summary>
    public class WebToolkitClient : IScanService, IDisposable
    {

        #region Constructor

        ///<summary>
        ///Creates new insance of WebToolkitClient object.
        ///</summary>
        private WebToolkitClient(IRemoteAccessClient client)
        {
            // Stores the remote access client that every forwarding method below calls into. Only
            // CreateInstance reaches this constructor, and Dispose still guards against a null
            // client.
            _client = client;
        }

        ///<summary>
        ///Creates new instance of WebToolkitClient object.
        ///</summary>
        private WebToolkitClient() { }
        #endregion

        /// <summary>
        /// All known types that will be used in serialization
        /// </summary>
        /// <returns>Array of known types</returns>
        public static Type[] GetKnownTypes()
        {
            // Returns the shared static array itself, not a copy, so a caller that writes into it
            // changes the list for every later client and for the server.
            // WebToolkitServer.GetKnownTypes returns this same array, so both ends of the pipe
            // serialize with one list of types.
            return _serializedTypes;
        }

        /// <summary>
        /// Creates new instance of WebToolkit
        /// </summary>
        /// <param name="applicationName">Name of the application that being created</param>
        /// <param name="fullEXEPath">Full path of executable that created</param>
        /// <param name="localConnectionPort">Port that is assigned</param>
        /// <param name="appDirPath">Application Directory Path</param>
        /// <param name="explorer">Explorer</param>
        /// <param name="userSid">User securit identifire</param>
        /// <param name="testMode">In case of test mode this flag should be set to true</param>
        /// <returns>Instance of web toolkit</returns>
        public static WebToolkitClient CreateInstance(string applicationName, string fullEXEPath, int localConnectionPort, string appDirPath, ref Process explorer, string userSid, bool testMode = false)
        {
            // ChannelType is a static setting on RemoteAccessClient, so it affects every client in
            // the process. It has to be set before LaunchAndConnect opens the channel, and it
            // matches the named pipe channel the server sets.
            RemoteAccessClient.ChannelType = ChannelType.NamedPipe;

            // The caller's explorer is used when one is given. When it is null, the first explorer
            // found is taken and written back through the ref parameter, so a later call with the
            // same variable targets the same process and session.
            Process expl = explorer;
            if (expl == null)
            {
                Process[] explorers = Process.GetProcessesByName("explorer");
                // With no explorer process there is no desktop session to launch into, so creation
                // fails with ArgumentException before anything is started.
                if (explorers == null || explorers.Length < 1)
                    throw new ArgumentException("'Explorer' process is not launched in the system");
                // The order of the returned array decides which session is picked when several
                // explorer processes are running.
                expl = explorers[0];
                explorer = expl;
            }
            // A GUID is 16 bytes, which Base64 encodes as 24 characters ending in "=="; stripping
            // the padding leaves 22 characters. This random suffix gives each launch its own pipe
            // address, so two helpers in the same session do not share an endpoint.
            var rnd = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("=", "");
            return new WebToolkitClient(
                RemoteAccessClient.LaunchAndConnect(
                    string.Format("{0}{1}_{2}", "net.pipe://localhost/Renrilio.InputAccel.Core.RemoteAccessServer", expl.SessionId, rnd),
                    fullEXEPath, 
                    (applicationName + ".exe"), 
                    localConnectionPort, 
                    GetKnownTypes(), 
                    applicationName, 
                    appDirPath, 
                    GetProcessID("winlogon",expl.SessionId),
                    expl.Id,
                    _InProcOpenCommunicationTimeout,
                    _InProcCommunicationTimeout,
                    _InProcCommunicationTimeout,
                    testMode,
                    userSid
                    )
                    );
            }

        #region Interface implementation
        /// <summary>
        /// Creates session.
        /// </summary>
        /// <param name="licenseKey">a license keycode.</param>
        /// <param name="applicationName">Name of the application being created.</param>
        /// <param name="closeExistingSession">Flag to check close the currently existing session.</param>
        /// <param name="locale">locale.</param>
        /// <param name="idleTimeoutMinutes"> idle time out oat the instance as well as end the scanning session.</param>
        /// <param name="customize">Application specific data field.</param>
        /// <param name="warnDisableOption">Flag to check if warning messages will be disabled or not.</param>
        /// <param name="remoteSession">Flag to check if the session is remote or not.</param>
        /// <returns>result</returns>
        public Result CreateSession(string licenseKey, string applicationName, bool closeExistingSession, string locale,
            uint idleTimeoutMinutes, string customize, WarnOption warnDisableOption, bool remoteSession)
        {
            // Arguments are boxed into an object array, and the server casts them back by
            // position. The order and types here must therefore match the matching case in
            // WebToolkitServer.OnCallRemote. idleTimeoutMinutes must stay uint, because the server
            // unboxes position 4 as uint and any other boxed type fails with InvalidCastException.
            return (Result)_client.CallRemote(
                            null,
                            MethodCreateSession,
                            licenseKey, applicationName, closeExistingSession, locale, idleTimeoutMinutes, customize, warnDisableOption, remoteSession);
        }

        /// <summary>
        /// Ends session.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <returns>result</returns>
        public Result EndSession(string sessionID)
        {
            return (Result)_client.CallRemote(
                            null,
                            MethodEndSession,
                            sessionID);
        }

        /// <summary>
        /// Gets status.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="tokenID">tokenId.</param>
        /// <returns>StatusResult</returns>
        public StatusResult GetStatus(string sessionID, string tokenID)
        {
            return (StatusResult)_client.CallRemote(
                            null,
                            MethodGetStatus,
                            sessionID, tokenID);
        }
        /// <summary>
        /// Loads scanner.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="loadScannerOption">load scanner options.</param>
        /// <returns>LoadScannerResult</returns>
        public LoadScannerResult LoadScanner(string sessionID, LoadScannerOption loadScannerOption)
        {
            return (LoadScannerResult)_client.CallRemote(
                            null,
                            MethodLoadScanner,
                            sessionID, loadScannerOption);
        }

        /// <summary>
        /// Loads the given scanner.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="scannerName">the scanner ID.</param>
        /// <returns>LoadScannerResult</returns>
        public LoadScannerResult LoadScannerByName(string sessionID, String scannerName)
        {
            return (LoadScannerResult)_client.CallRemote(
                            null,
                            MethodLoadScannerByName,
                            sessionID, scannerName);
        }

        /// <summary>
        /// Gets scanner list.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <returns>ScannerListResult</returns>
        public ScannerListResult GetScannerList(string sessionID)
        {
            return (ScannerListResult)_client.CallRemote(
                            null,
                            MethodGetScannerList,
                            sessionID);
        }

        /// <summary>
        /// Gets scanner list.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <returns><see cref="ScannerListV2Result"/></returns>
        public ScannerListV2Result GetScannerListV2(string sessionID)
        {
            return (ScannerListV2Result)_client.CallRemote(
                            null,
                            MethodGetScannerListV2,
                            sessionID);
        }

        /// <summary>
        /// Unloads Scanner.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <returns>result</returns>
        public Result UnloadScanner(String sessionID)
        {
            return (Result)_client.CallRemote(
                            null,
                            MethodUnloadScanner,
                            sessionID);
        }

        /// <summary>
        /// Shows scanner UI.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <returns>StatusResult</returns>
        public StatusResult ShowScannerUI(string sessionID)
        {
            return (StatusResult)_client.CallRemote(
                            null,
                            MethodShowScannerUI,
                            sessionID);
        }

        /// <summary>
        /// Sets tag string value.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="tagID">TagID.</param>
        /// <param name="value">tag value.</param>
        /// <returns>result</returns>
        public Result SetTagStringValue(string sessionID, int tagID, string value)
        {
            return (Result)_client.CallRemote(
                null,
                MethodSetTagStringValue,
                sessionID, tagID, value);
        }

        /// <summary>
        /// Sets tag integer value.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="tagID">TagID.</param>
        /// <param name="value">tag value.</param>
        /// <param name="index">index.</param>
        /// <returns>result</returns>
        public Result SetTagIntegerValue(string sessionID, int tagID, int value, int index)
        {
            return (Result)_client.CallRemote(
                            null,
                            MethodSetTagIntegerValue,
                            sessionID, tagID, value, index);
        }

        /// <summary>
        /// Sets tag rational value.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="tagID">tagID.</param>
        /// <param name="numerator">tag numerator.</param>
        /// <param name="denominator">tag denominator.</param>
        /// <param name="index">tag index.</param>
        /// <returns>result</returns>
        public Result SetTagRationalValue(string sessionID, int tagID, int numerator, int denominator, int index)
        {
            return (Result)_client.CallRemote(
                            null,
                            MethodSetTagRationalValue,
                            sessionID, tagID, numerator, denominator, index);
        }

        /// <summary>
        /// Gets tag.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="tagID">tagID.</param>
        /// <param name="index">index.</param>
        /// <returns>TagResult</returns>
        public TagResult GetTag(string sessionID, int tagID, int index)
        {
            return (TagResult)_client.CallRemote(
                            null,
                            MethodGetTag,
                            sessionID, tagID, index);
        }

        /// <summary>
        /// Gets scanner settings.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <returns>SettingStringResult</returns>
        public SettingStringResult GetScannerSettings(string sessionID)
        {
            return (SettingStringResult)_client.CallRemote(
                null,
                MethodGetScannerSettings,
                sessionID);
        }

        /// <summary>
        /// Sets scanner settings.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="settingsOption">setting options.</param>
        /// <param name="settings">settings as a string.</param>
        /// <returns>result</returns>
        public Result SetScannerSettings(string sessionID, SetScannerSettingsOption settingsOption, string settings)
        {
            return (Result)_client.CallRemote(
                            null,
                            MethodSetScannerSettings,
                            sessionID, settingsOption, settings);
        }

        /// <summary>
        /// Creates scan job.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="numberOfPages">number of pages.</param>
        /// <param name="fileType">file type.</param>
        /// <param name="imageCompression">image compression.</param>
        /// <returns>ScanResult</returns>
        public ScanResult CreateScanJob(string sessionID, int numberOfPages, FileType fileType, ImageCompression imageCompression)
        {
            return (ScanResult)_client.CallRemote(
                null,
                MethodCreateScanJob,
                sessionID, numberOfPages, fileType, imageCompression);
        }

        /// <summary>
        /// Stops scanning.
        /// </summary>
        /// <param name="scanJobID">scanning Job id.</param>
        /// <returns>ScanResult</returns>
        public ScanResult StopScanning(string scanJobID)
        {
            return (ScanResult)_client.CallRemote(
                null,
                MethodStopScanning,
                scanJobID);
        }

        /// <summary>
        /// Ends scan job.
        /// </summary>
        /// <param name="scanJobID">scanning Job id.</param>
        /// <returns>result</returns>
        public Result EndScanJob(string scanJobID)
        {
            return (Result)_client.CallRemote(
                null,
                MethodEndScanJob,
                scanJobID);
        }

        /// <summary>
        /// Gets ImageID.
        /// </summary>
        /// <param name="scanJobID">scanning Job id.</param>
        /// <param name="imageNumber">imageNumber.</param>
        /// <param name="converttobinary">converts the images to binary.</param>
        /// <param name="fileType">file type.</param>
        /// <param name="imageCompression">imageCompression.</param>
        /// <param name="rotation">image roatation.</param>
        /// <param name="brightness">brightness.</param>
        /// <param name="contrast">contrast.</param>
        /// <param name="width">width.</param>
        /// <param name="height">height.</param>
        /// <returns>FiltersResult</returns>
        public FiltersResult GetImageID(string scanJobID, int imageNumber, bool converttobinary, FileType fileType, 
            ImageCompression imageCompression, ImageRotation rotation, int brightness, int contrast, uint width, uint height)
        {
            // The server reads these ten arguments at positions 0 to 9 and unboxes width and
            // height as uint, so none may be reordered or change type here. GetImageStream uses
            // the same layout.
            return (FiltersResult)_client.CallRemote(
                               null,
                               MethodGetImageID,
                               scanJobID, imageNumber, converttobinary, fileType, imageCompression, rotation, brightness, contrast, width, height);
        }

        /// <summary>
        /// Gets ImageStream.
        /// </summary>
        /// <param name="scanJobID">scanning Job id.</param>
        /// <param name="imageNumber">imageNumber.</param>
        /// <param name="convertToBinary">convertToBinary.</param>
        /// <param name="fileType">file type.</param>
        /// <param name="imageCompression">imageCompression.</param>
        /// <param name="rotation">image roatation.</param>
        /// <param name="brightness">brightness.</param>
        /// <param name="contrast">contrast.</param>
        /// <param name="width">width.</param>
        /// <param name="height">height.</param>
        /// <returns>ImageStreamAndFileType</returns>
        public ImageStreamAndFileType GetImageStream(string scanJobID, int imageNumber, bool convertToBinary, 
            FileType fileType, ImageCompression imageCompression, ImageRotation rotation, int brightness, int contrast, uint width, uint height)
        {
            return (ImageStreamAndFileType)_client.CallRemote(
                null,
                MethodGetImageStream,
                scanJobID, imageNumber, convertToBinary, fileType, imageCompression, rotation, brightness, contrast, width, height);
        }

        /// <summary>
        /// Gets image stream by id.
        /// </summary>
        /// <param name="sessionID">Scanning Session Id.</param>
        /// <param name="imageID">ImageID.</param>
        /// <param name="fileType">File Type.</param>
        /// <param name="compression">Compression.</param>
        /// <param name="width">Width.</param>
        /// <param name="height">Height</param>
        /// <param name="annotations">Annotations</param>
        /// <returns>ImageStreamAndFileType</returns>
        public ImageStreamAndFileType GetImageStreamByID(string sessionID, string imageID, FileType fileType, 
            ImageCompression compression, uint width, uint height, string annotations)
        {
            
            // annotations goes last, at position 6. width and height travel as uint, as in
            // GetImageID.
            return (ImageStreamAndFileType)_client.CallRemote(
                null,
                MethodGetImageStreamByID,
                sessionID, imageID, fileType, compression, width, height, annotations);
        }

        /// <summary>
        /// Gets multi-page ID.
        /// </summary>
        /// <param name="sessionID">Session Id.</param>
        /// <param name="idList">id list.</param>
        /// <param name="fileType">file type.</param>
        /// <returns>MultipageIDResult</returns>
        public MultipageIDResult GetMultipageID(string sessionID, string [] idList, FileType fileType)
        {
            // idList crosses the pipe as string[], which is why string[] is in the known types
            // list.
            return (MultipageIDResult)_client.CallRemote(
                null,
                MethodGetMultipageID,
                sessionID,  idList, fileType);
        }

        /// <summary>
        /// Gets image data as a string.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="imageID">image id.</param>
        /// <param name="offset">offset.</param>
        /// <param name="size">size.</param>
        /// <param name="dataEncoding">data encoding.</param>
        /// <returns>ImageStringResult</returns>
        public ImageStringResult GetImageDataString(string sessionID, string imageID, int offset, int size, DataEncoding dataEncoding)
        {
            return (ImageStringResult)_client.CallRemote(
                null,
                MethodGetImageDataString,
                sessionID, imageID, offset, size, dataEncoding);
        }
        /// <summary>
        /// Gets multipart form data.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="imageID">image id.</param>
        /// <param name="multiPartBoundary">multiPartBoundary.</param>
        /// <returns>Stream</returns>
        public Stream GetMultipartFormData(string sessionID, string imageID, string multiPartBoundary)
        {
            // The reply is cast to Stream. Stream and MemoryStream are both in the known types
            // list so the serializer accepts them.
            return (Stream)_client.CallRemote(
                null,
                MethodGetMultipartFormData,
                sessionID, imageID, multiPartBoundary);
        }

        /// <summary>
        /// Checks for an update.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="settings">
        /// Settings to check for update. <see cref="UpdateSettings"/>.
        /// </param>
        /// <returns>
        /// The check result <see cref="CheckUpdateResult"/>.
        /// </returns>
        public CheckUpdateResult CheckUpdate(string sessionID, UpdateSettings settings)
        {
            return (CheckUpdateResult)_client.CallRemote(
                null,
                MethodCheckUpdate,
                sessionID, settings);
        }

        /// <summary>
        /// Prepares the update.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="settings">
        /// Settings to load package and prepare for update. <see cref="UpdateSettings"/>.
        /// </param>
        /// <returns>
        /// The prepare result <see cref="PrepareUpdateResult"/>.
        /// </returns>
        public PrepareUpdateResult PrepareUpdate(string sessionID, UpdateSettings settings)
        {
            return (PrepareUpdateResult)_client.CallRemote(
                null,
                MethodPrepareUpdate,
                sessionID, settings);
        }

        /// <summary>
        /// Starts the update.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="settings">
        /// Settings to start update package. <see cref="StartUpdateSettings"/>.
        /// </param>
        /// <returns>
        /// The start result <see cref="Result"/>.
        /// </returns>
        public Result StartUpdate(string sessionID, StartUpdateSettings settings)
        {
            return (Result)_client.CallRemote(
                null,
                MethodStartUpdate,
                sessionID, settings);
        }

        /// <summary>
        /// Function to invoke the method
        /// </summary>
        /// <param name="startCount">Number of web server instances that are already launched</param>
        public void ExeStart(int startCount)
        {
            // ExeStart returns nothing. The server leaves its result null, and the reply is
            // discarded here.
            _client.CallRemote(
                null,
                MethodExeStart,
                startCount);
        }

        /// <summary>
        /// This is the function to invoke the dispose method by client
        /// </summary>
        public void Dispose()
        {
            // A null client means no pipe was opened, so there is nothing to release.
            if (this._client != null)
            {
                this._client.Dispose();
            }
        }
        /// <summary>
        /// This function is set the value of the pass createimportjob method to send the request to server class
        /// </summary>
        /// <param name="sessionID">import session ID</param>
        /// <param name="importData">import data from client</param>
        /// <returns>it returns the result value after process is over</returns>
        public ScanResult CreateImportJob(String sessionID, ImportData importData)
        {
            // The method ID is MethodImportFile, not one named after this method. The server maps
            // that ID to CreateImportJob.
            return (ScanResult)_client.CallRemote(
                null,
                MethodImportFile,
                sessionID, importData);

        }

        /// <summary>
        /// This fuction is to set the value of the GetFilterConfiguration method to send the request to server class.
        /// </summary>
        /// <param name="sessionID">import session ID</param>
        /// <returns>it returns the valuse of filterconfiguration after process is over</returns>
        public FiltersConfigurationResult GetFiltersConfiguration(String sessionID)
        {
            // The server maps MethodGetFilters to GetFiltersConfiguration.
            return (FiltersConfigurationResult)_client.CallRemote(
               null,
               MethodGetFilters,
               sessionID);
        }

        /// <summary>
        /// Gets the stream of the file imported by a job. The arguments go in the order session,
        /// then job, and the server passes them on in the same order.
        /// </summary>
        public ImageStreamAndFileType GetImportedFileStream(String session, String job)
        {
            return (ImageStreamAndFileType)_client.CallRemote(
                null,
                MethodGetImportedFileStream,
                session, job);

        }

        /// <summary>
        /// Gets the content type of the file imported by a job. The reply is cast to String, so the
        /// scan service has to return a string or null.
        /// </summary>
        public String GetImportedFileContentType(String session, String job)
        {
            return (String)_client.CallRemote(
                null,
                MethodGetImportedFileContentType,
                session, job);

        }

        /// <summary>
        /// Sends filter settings for one page of a job. The page number is sent as a string, not an
        /// int, and the server passes it on unchanged.
        /// </summary>
        public FiltersResult ProcessPage(String session, String job, String pagenumber, FilterSettings filters)
        {
            return (FiltersResult)_client.CallRemote(
                null,
                MethodProcessPage,
                session, job, pagenumber, filters);
        }

        /// <summary>
        /// Sends an annotation mode for a job. The annotations argument travels as a plain string.
        /// </summary>
        public Result SetAnnotationMode(String session, String job, String annotations)
        {
            return (Result)_client.CallRemote(
                null,
                MethodSetAnnotationMode,
                session, job, annotations);
        }

        /// <summary>
        /// Sends annotation settings for one page of a job. As in ProcessPage, the page number is a
        /// string.
        /// </summary>
        public AnnotationsResult EditAnnotations(String session, String job, String pagenumber, AnnotationSettings settings)
        {
            return (AnnotationsResult)_client.CallRemote(
                null,
                MethodEditAnnotations,
                session, job, pagenumber, settings);
        }

        /// <summary>
        /// Reads the annotations for one page of a job. The arguments go in the order session, job,
        /// page number.
        /// </summary>
        public AnnotationsResult GetAnnotations(String session, String job, String pagenumber)
        {
            return (AnnotationsResult)_client.CallRemote(
                null,
                MethodGetAnnotations,
                session, job, pagenumber);
        }

        /// <summary>
        /// Sends clone settings for a session. CloneSettings and CloneImageResult are both in the
        /// known types list.
        /// </summary>
        public CloneImageResult CloneImage(String session, CloneSettings settings)
        {

            return (CloneImageResult)_client.CallRemote(
                null,
                MethodCloneImage,
                session, settings);

        }
        #endregion

        #region Utilities
        /// <summary>
        /// Returns the id of the named process running in the given session.
        /// </summary>
        /// <param name="processName">Name of the process.</param>
        /// <param name="sessionId">Session ID in which the process runs.</param>
        /// <returns>Process id of the process in that session.</returns>
        private static int GetProcessID(string processName, int sessionId)
        {
            // Zero stands for "not found"; only a process in the matching session sets it.
            var processID = 0;
            var processes = Process.GetProcessesByName(processName);

            // Throws when no process of that name runs anywhere, before any session is checked.
            if (processes == null || processes.Length < 1)
                throw new ArgumentException(string.Format("'{0}' process is not launched in the system", processName));

            foreach (var process in processes)
            {
                // The first process in the array that runs in the requested session wins, and any
                // later match in that session is ignored.
                if (process.SessionId == sessionId)
                {
                    processID = process.Id;
                    break;
                }
            }

            // Processes of that name exist, but none runs in the requested session.
            if (processID == 0)
                throw new ArgumentException("No process for this session");

            return processID;
        }
        #endregion
        /// <summary>
        /// Sets use thunk option when LoadScanner method is called.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <param name="value">Boolean value that sets the useThunk.</param>
        /// <returns>Result of the set calls execution.</returns>
        public Result SetUseThunk(string sessionID, bool value)
        {
            // value travels as a boxed bool, and the server unboxes position 1 as bool.
            return (Result)_client.CallRemote(
                null,
                MethodSetUseThunk,
                sessionID, value);
        }

        /// <summary>
        /// Gets an indicator if thunk will be used.
        /// </summary>
        /// <param name="sessionID">Session Id is retrieved from GetToolkit method call.</param>
        /// <returns>Result of the get calls execution.</returns>
        public UseThunkResult GetUseThunk(string sessionID)
        {
            return (UseThunkResult)_client.CallRemote(
                null,
                MethodGetUseThunk,
                sessionID);
        }

        #region privates and constants
        /// <summary>
        /// A CreateSession RPC method ID.
        /// </summary>
        public const int MethodCreateSession = 2001;

        /// <summary>
        /// A EndSession RPC method ID.
        /// </summary>
        public const int MethodEndSession = 2002;

        /// <summary>
        /// A GetStatus RPC method ID.
        /// </summary>
        public const int MethodGetStatus = 2003;

        /// <summary>
        /// A LoadScanner RPC method ID.
        /// </summary>
        public const int MethodLoadScanner = 2004;

        /// <summary>
        /// A UnloadScanner RPC method ID.
        /// </summary>
        public const int MethodUnloadScanner = 2005;

        /// <summary>
        /// A ShowScannerUI RPC method ID.
        /// </summary>
        public const int MethodShowScannerUI = 2006;

        /// <summary>
        /// A  MethodSetTagStringValue method ID.
        /// </summary>
        public const int MethodSetTagStringValue = 2007;

        /// <summary>
        /// A SetTagIntegerValue RPC method ID.
        /// </summary>
        public const int MethodSetTagIntegerValue = 2008;

        /// <summary>
        /// A SetTagRationalValue RPC method ID.
        /// </summary>
        public const int MethodSetTagRationalValue = 2009;

        /// <summary>
        /// A GetTag RPC method ID.
        /// </summary>
        public const int MethodGetTag = 2010;

        /// <summary>
        /// A GetScannerSettings RPC method ID.
        /// </summary>
        public const int MethodGetScannerSettings = 2011;
        
        /// <summary>
        /// A SetScannerSettings RPC method ID.
        /// </summary>
        public const int MethodSetScannerSettings = 2012;

        /// <summary>
        /// A CreateScanJob RPC method ID.
        /// </summary>
        public const int MethodCreateScanJob = 2013;

        /// <summary>
        /// A MethodStopScanning RPC method ID.
        /// </summary>
        public const int MethodStopScanning = 2014;

        /// <summary>
        /// A EndScanJob RPC method ID.
        /// </summary>
        public const int MethodEndScanJob = 2015;

        /// <summary>
        /// A GetImageID RPC method ID.
        /// </summary>
        public const int MethodGetImageID = 2016;

        /// <summary>
        /// A GetImageStream RPC method ID.
        /// </summary>
        public const int MethodGetImageStream = 2017;

        /// <summary>
        /// A GetMultipageID RPC method ID.
        /// </summary>
        public const int MethodGetMultipageID = 2018;

        /// <summary>
        /// A GetImageDataString RPC method ID.
        /// </summary>
        public const int MethodGetImageDataString = 2019;

        /// <summary>
        /// A ExeStart RPC method ID.
        /// </summary>
        public const int MethodExeStart = 2020;

        /// <summary>
        /// A LoadScannerByName RPC method ID.
        /// </summary>
        public const int MethodLoadScannerByName = 2021;

        /// <summary>
        /// A GetScannerList RPC method ID.
        /// </summary>
        public const int MethodGetScannerList = 2022;

        /// <summary>
        /// A GetMultipartFormData RPC method ID.
        /// </summary>
        public const int MethodGetMultipartFormData = 2023;

        /// <summary>
        /// A GetImageStreamByID RPC method ID.
        /// </summary>
        public const int MethodGetImageStreamByID = 2024;

        /// <summary>
        /// A GetScannerListV2 RPC method ID.
        /// </summary>
        public const int MethodGetScannerListV2 = 2025;

        /// <summary>
        /// Method ID for the CreateImportJob method.
        /// </summary>
        public const int MethodImportFile = 2026;

        /// <summary>
        /// Method to get the file that is imported and to send back to the user.
        /// </summary>
        public const int MethodGetImportedFileStream = 2027;

        /// <summary>
        /// A ProcessPage RPC method ID.
        /// </summary>
        public const int MethodProcessPage = 2028;

        /// <summary>
        /// A GetFiltersConfiguration RPC method ID.
        /// </summary>
        public const int MethodGetFilters = 2029;

        /// <summary>
        /// A CloneImage RPC method ID.
        /// </summary>
        public const int MethodCloneImage = 2030;

        /// <summary>
        /// Method to identify the contenttype of imported file.
        /// </summary>
        public const int MethodGetImportedFileContentType = 2031;

        /// <summary>
        /// A CheckUpdate RPC method ID.
        /// </summary>
        public const int MethodCheckUpdate = 2032;

        /// <summary>
        /// A PrepareUpdate RPC method ID.
        /// </summary>
        public const int MethodPrepareUpdate = 2033;

        /// <summary>
        /// A StartUpdate RPC method ID.
        /// </summary>
        public const int MethodStartUpdate = 2034;

        /// <summary>
        /// A SetAnnotationMode RPC method ID.
        /// </summary>
        public const int MethodSetAnnotationMode = 2035;

        /// <summary>
        /// A GetAnnotations RPC method ID.
        /// </summary>
        public const int MethodGetAnnotations = 2036;

        /// <summary>
        /// A AddAnnotations RPC method ID.
        /// </summary>
        public const int MethodAddAnnotations = 2037;

        /// <summary>
        /// A EditAnnotations RPC method ID.
        /// </summary>
        public const int MethodEditAnnotations = 2038;

        /// <summary>
        /// A DeleteAnnotations RPC method ID.
        /// </summary>
        public const int MethodDeleteAnnotations = 2039;

        /// <summary>
        /// A SetUseThunk RPC method ID.
        /// </summary>
        public const int MethodSetUseThunk = 2040;

        /// <summary>
        /// A GetUseThunk RPC method ID.
        /// </summary>
        public const int MethodGetUseThunk = 2041;

        /// <summary>
        /// Every type that crosses the pipe as a parameter or result must be listed, including
        /// enums and arrays such as string[] for GetMultipageID. A new method whose types are
        /// missing here fails during serialization. The server reads this same array, so one list
        /// serves both ends.
        /// </summary>
        private static Type[] _serializedTypes = { typeof(DataEncoding), typeof(FileType),
            typeof(IntPtr), typeof(ColorFormatConvertion), typeof(CloneImageResult),
            typeof(CloneSettings), typeof(ImageCompression), typeof(ImageIDResult), typeof(ImageRotation),
            typeof(ImageStreamAndFileType), typeof(ImageStringResult), typeof(LoadScannerOption), typeof(LoadScannerResult),
            typeof(ScannerListResult), typeof(ScannerListV2Result), typeof(System.IO.MemoryStream), typeof(MultipageIDResult), typeof(Result), typeof(ScanResult),
            typeof(SettingStringResult), typeof(SetScannerSettingsOption), typeof(StatusResult), typeof(Stream),
            typeof(string[]), typeof(int[]), typeof(TagResult), typeof(DirtyLevel), typeof(FiltersConfigurationResult),
            typeof(ImportData), typeof(FilterSettings), typeof(ImageOutput), typeof(FilterProperty), typeof(Filter),
            typeof(WarnOption), typeof(FiltersResult), typeof(UpdateSettings), typeof(StartUpdateSettings),
            typeof(CheckUpdateResult), typeof(PrepareUpdateResult), typeof(AnnotationSettings),
            typeof(AnnotationItemSettings), typeof(AnnotationsResult), typeof(UseThunkResult)};

        /// <summary>
        /// Passed to LaunchAndConnect as the timeout for opening the connection.
        /// </summary>
        private const int _InProcOpenCommunicationTimeout = 120;

        /// <summary>
        /// Passed twice to LaunchAndConnect, after the open timeout, as the two communication
        /// timeouts.
        /// </summary>
        private const int _InProcCommunicationTimeout = 120;
        /// <summary>
        /// remote access client field
        /// </summary>
        private IRemoteAccessClient _client;
        #endregion
    }
}
