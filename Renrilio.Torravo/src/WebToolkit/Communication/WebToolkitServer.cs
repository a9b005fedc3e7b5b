/*
 * Receives remote calls over a named-pipe channel and hands each one to a scan service, chosen by
 * the numeric method id that WebToolkitClient sends. The constructor creates and starts a
 * RemoteAccessServer with this object as the receiver. Each incoming call then arrives at
 * OnCallRemote, which unpacks the positional parameters and returns the service's result to the
 * remote layer. The list of types for serialization comes from WebToolkitClient, so both ends use
 * the same list. Client connect and disconnect notifications are accepted and ignored.
 */
using Renrilio.InputAccel.RemoteAccess;
namespace Renrilio.Torravo.WebToolkit.Communication
{
    /// <summary>
    /// Web toolkit server class
    /// </summary>
    public class WebToolkitServer : IRemoteMessageReceiver
    {
        /// <summary>
        /// scan service field
        /// </summary>
        private IScanService _scanService;

        /// <summary>
        ///  Initializes a new instance of the <see cref="WebToolkitServer"/> class.
        ///  default constructor
        /// </summary>
        /// <param name="serverPort">port number of the server</param>
        /// <param name="scanService">scan service that handles the calls</param>
        /// <param name="uri">uri of the server</param>
        public WebToolkitServer(int serverPort, IScanService scanService, string uri)
        {
            // Set before CreateServer so that the server is built for named pipes.
            // WebToolkitClient.CreateInstance sets RemoteAccessClient.ChannelType to the same
            // value, so both ends use the same transport.
            RemoteAccessServer.ChannelType = ChannelType.NamedPipe;
            // Passing this as the receiver is what routes incoming calls to OnCallRemote and type
            // lookups to GetKnownTypes below.
            RemoteAccessServer server = RemoteAccessServer.CreateServer(this, serverPort, false, uri);
            _scanService = scanService;
            // The server is started only after _scanService is assigned, so a call that arrives as
            // soon as listening begins finds the service already set.
            server.StartServer();

        }

        /// <summary>
        /// Function to get the collection of serialized types
        /// </summary>
        /// <returns>an array of serialized types</returns>
        public System.Type[] GetKnownTypes()
        {
            // Returns the same static array that the client passes to LaunchAndConnect. Any new
            // parameter or result type that crosses the pipe must be added to _serializedTypes in
            // WebToolkitClient so that both sides can handle it.
            return WebToolkitClient.GetKnownTypes();
        }

        /// <summary>
        /// Function to be invoked when client connect is called
        /// </summary>
        /// <param name="connectionId">Connection id</param>
        /// <param name="clientName">Client name</param>
        public void OnClientConnect(string connectionId, string clientName)
        {
        }

        /// <summary>
        /// Function to be invoked when client disconnect is called
        /// </summary>
        /// <param name="connectionId">connection id</param>
        public void OnClientDisconnect(string connectionId)
        {
        }

        /// <summary>
        /// Dispatches a remote call to the scan service
        /// </summary>
        /// <param name="connectionId">Connection id</param>
        /// <param name="routingInfo">Application routing info list</param>
        /// <param name="methodId">Method id</param>
        /// <param name="methodParams">An array of method params</param>
        /// <returns>the server result call</returns>
        public object OnCallRemote(string connectionId, string routingInfo, int methodId, params object[] methodParams)
        {
            IScanService service = _scanService;
            // Stays null for ExeStart, whose service method returns nothing, so the caller gets
            // null back for that id.
            object result = null;
            // Every case reads methodParams by position, in the same order the matching
            // WebToolkitClient method passed them to CallRemote. Reordering arguments on one side
            // without the other makes a cast below throw InvalidCastException. Casts from object
            // are unboxing casts and must match the boxed type exactly: a boxed int at an index
            // cast to uint throws as well.
            switch (methodId)
            {
                case WebToolkitClient.MethodCreateSession:
                    // Eight parameters in client order. Index 4 is unboxed as uint, so the idle
                    // timeout must arrive as a uint, for example 30u, and not as an int 30.
                    result = service.CreateSession(
                        (string)methodParams[0], (string)methodParams[1], (bool)methodParams[2], (string)methodParams[3],
                        (uint)methodParams[4], (string)methodParams[5], (WarnOption)methodParams[6], (bool)methodParams[7]);
                    break;
                case WebToolkitClient.MethodEndSession:
                    result = service.EndSession(
                        (string)methodParams[0]);
                    break;
                case WebToolkitClient.MethodGetStatus:
                    result = service.GetStatus(
                        (string)methodParams[0], (string)methodParams[1]);
                    break;
                case WebToolkitClient.MethodLoadScanner:
                    result = service.LoadScanner(
                        (string)methodParams[0], (LoadScannerOption)methodParams[1]);
                    break;
                case WebToolkitClient.MethodLoadScannerByName:
                    result = service.LoadScannerByName(
                        (string)methodParams[0], (string)methodParams[1]);
                    break;
                case WebToolkitClient.MethodGetScannerList:
                    result = service.GetScannerList(
                        (string)methodParams[0]);
                    break;
                case WebToolkitClient.MethodGetScannerListV2:
                    result = service.GetScannerListV2(
                        (string)methodParams[0]);
                    break;
                // The constant is named MethodImportFile (id 2026), but it is the id that the
                // client's CreateImportJob sends, so it dispatches to CreateImportJob.
                case WebToolkitClient.MethodImportFile:
                    result = service.CreateImportJob(
                        (string)methodParams[0], (ImportData)methodParams[1]);
                    break;
                // Takes two strings, a session and a job id, in the order the client's
                // GetImportedFileStream passes them.
                case WebToolkitClient.MethodGetImportedFileStream:
                    result = service.GetImportedFileStream(
                        (string)methodParams[0],(string)methodParams[1]);
                    break;
                case WebToolkitClient.MethodGetImportedFileContentType:
                    result = service.GetImportedFileContentType(
                       (string)methodParams[0], (string)methodParams[1]);
                    break;
                case WebToolkitClient.MethodUnloadScanner:
                    result = service.UnloadScanner(
                        (string)methodParams[0]);
                    break;
                case WebToolkitClient.MethodShowScannerUI:
                    result = service.ShowScannerUI(
                        (string)methodParams[0]);
                    break;
                case WebToolkitClient.MethodSetTagStringValue:
                    // Index 1 is the tag id as int and index 2 the string value, matching
                    // SetTagStringValue on the client.
                    result = service.SetTagStringValue(
                        (string)methodParams[0], (int)methodParams[1], (string)methodParams[2]);
                    break;
                case WebToolkitClient.MethodSetTagIntegerValue:
                    result = service.SetTagIntegerValue(
                        (string)methodParams[0], (int)methodParams[1], (int)methodParams[2], (int)methodParams[3]);
                    break;
                // Five parameters. Numerator and denominator sit at indexes 2 and 3, and the index
                // comes last at 4.
                case WebToolkitClient.MethodSetTagRationalValue:
                    result = service.SetTagRationalValue(
                        (string)methodParams[0], (int)methodParams[1], (int)methodParams[2], (int)methodParams[3], (int)methodParams[4]);
                    break;
                case WebToolkitClient.MethodGetTag:
                    result = service.GetTag(
                        (string)methodParams[0], (int)methodParams[1], (int)methodParams[2]);
                    break;
                case WebToolkitClient.MethodGetScannerSettings:
                    result = service.GetScannerSettings(
                        (string)methodParams[0]);
                    break;
                case WebToolkitClient.MethodSetScannerSettings:
                    result = service.SetScannerSettings(
                        (string)methodParams[0], (SetScannerSettingsOption)methodParams[1], (string)methodParams[2]);
                    break;
                // numberOfPages is unboxed as int at index 1, followed by the two enums FileType
                // and ImageCompression.
                case WebToolkitClient.MethodCreateScanJob:
                    result = service.CreateScanJob(
                        (string)methodParams[0], (int)methodParams[1], (FileType)methodParams[2], (ImageCompression)methodParams[3]);
                    break;
                case WebToolkitClient.MethodStopScanning:
                    result = service.StopScanning(
                        (string)methodParams[0]);
                    break;
                case WebToolkitClient.MethodEndScanJob:
                    result = service.EndScanJob(
                        (string)methodParams[0]);
                    break;
                // GetImageID and GetImageStream share the same ten-parameter layout. Brightness
                // and contrast are unboxed as int at indexes 6 and 7, and width and height as uint
                // at indexes 8 and 9.
                case WebToolkitClient.MethodGetImageID:
                    result = service.GetImageID(
                        (string)methodParams[0], (int)methodParams[1], (bool)methodParams[2], (FileType)methodParams[3],
                        (ImageCompression)methodParams[4], (ImageRotation)methodParams[5], (int)methodParams[6], (int)methodParams[7],
                        (uint)methodParams[8], (uint)methodParams[9]);
                    break;
                case WebToolkitClient.MethodGetImageStream:
                    result = service.GetImageStream(
                        (string)methodParams[0], (int)methodParams[1], (bool)methodParams[2], (FileType)methodParams[3],
                        (ImageCompression)methodParams[4], (ImageRotation)methodParams[5], (int)methodParams[6], (int)methodParams[7],
                        (uint)methodParams[8], (uint)methodParams[9]);
                    break;
                case WebToolkitClient.MethodGetImageStreamByID:
                    // Seven parameters. Width and height are uint at indexes 4 and 5, and the
                    // annotations string comes last at index 6.
                    result = service.GetImageStreamByID(
                                           (string)methodParams[0], (string)methodParams[1],
                                           (FileType)methodParams[2], (ImageCompression)methodParams[3],
                                           (uint)methodParams[4], (uint)methodParams[5], (string)methodParams[6]);
                    break;
                case WebToolkitClient.MethodGetMultipageID:
                    // The id list arrives as string[]. That array type is in the known-types list,
                    // which is what lets it cross the channel.
                    result = service.GetMultipageID(
                        (string)methodParams[0], (string[])methodParams[1], (FileType)methodParams[2]);
                    break;
                case WebToolkitClient.MethodGetImageDataString:
                    // Offset and size are int at indexes 2 and 3, and the DataEncoding enum is
                    // last.
                    result = service.GetImageDataString(
                        (string)methodParams[0], (string)methodParams[1], (int)methodParams[2], (int)methodParams[3],
                        (DataEncoding)methodParams[4]);
                    break;
                case WebToolkitClient.MethodGetMultipartFormData:
                    // The service returns a Stream. Stream and MemoryStream are both in the
                    // known-types list used for serialization.
                    result = service.GetMultipartFormData(
                        (string)methodParams[0], (string)methodParams[1], (string)methodParams[2]);
                    break;
                // The constant MethodGetFilters (id 2029) is the id the client's
                // GetFiltersConfiguration sends, so the names differ but the ids match.
                case WebToolkitClient.MethodGetFilters:
                    result = service.GetFiltersConfiguration(
                        (string)methodParams[0]);
                    break;
                case WebToolkitClient.MethodCloneImage:
                    result = service.CloneImage(
                        (string)methodParams[0], (CloneSettings)methodParams[1]);
                    break;
                case WebToolkitClient.MethodProcessPage:
                    // The page number is passed as a string at index 2, not as an int, matching
                    // ProcessPage on the client.
                    result = service.ProcessPage(
                        (string)methodParams[0], (string)methodParams[1], (string)methodParams[2],
                        (FilterSettings)methodParams[3]);
                    break;
                case WebToolkitClient.MethodSetAnnotationMode:
                    service.SetAnnotationMode(
                        (string)methodParams[0], (string)methodParams[1], (string)methodParams[2]);
                    break;
                case WebToolkitClient.MethodGetAnnotations:
                    result = service.GetAnnotations(
                        (string)methodParams[0], (string)methodParams[1], (string)methodParams[2]);
                    break;
                case WebToolkitClient.MethodEditAnnotations:
                    // Four parameters: session, job and page number as strings, then
                    // AnnotationSettings at index 3.
                    result = service.EditAnnotations(
                        (string)methodParams[0], (string)methodParams[1], (string)methodParams[2],
                        (AnnotationSettings)methodParams[3]);
                    break;
                case WebToolkitClient.MethodExeStart:
                    // The single parameter is an int count. Nothing is stored in result, so the
                    // caller receives null.
                    service.ExeStart((int)methodParams[0]);
                    break;
                case WebToolkitClient.MethodCheckUpdate:
                    // CheckUpdate and PrepareUpdate both take the session id and UpdateSettings.
                    // StartUpdate below takes StartUpdateSettings instead.
                    result = service.CheckUpdate((string)methodParams[0],
                        (UpdateSettings)methodParams[1]);
                    break;
                case WebToolkitClient.MethodPrepareUpdate:
                    result = service.PrepareUpdate((string)methodParams[0],
                        (UpdateSettings)methodParams[1]);
                    break;
                case WebToolkitClient.MethodStartUpdate:
                    result = service.StartUpdate((string)methodParams[0],
                        (StartUpdateSettings)methodParams[1]);
                    break;
                case WebToolkitClient.MethodSetUseThunk:
                    // The flag is unboxed as bool at index 1, matching SetUseThunk on the client.
                    result = service.SetUseThunk((string)methodParams[0],
                        (bool)methodParams[1]);
                    break;
                case WebToolkitClient.MethodGetUseThunk:
                    result = service.GetUseThunk((string)methodParams[0]);
                    break;
                // Any id without a case above lands here and throws. This includes ids that
                // WebToolkitClient defines but does not dispatch here, such as 2037 and 2039.
                default:
                    throw new System.Exception("Invalid Method id: " + methodId.ToString());
            }
            // The result is returned as object. On the client side, each wrapper method casts it
            // back to its own declared return type.
            return result;
        }
    }
}
