/*
 * Declares the WCF REST contract that maps HTTP URLs onto scanner, image, job, annotation and
 * update operations, all with plain string parameters bound from the URI. Most GET operations
 * return JSON and carry JSONPBehavior with "method" as the callback parameter, while the image and
 * file routes return a raw Stream and have HEAD twins on the same template. Most calls are keyed
 * by the session string, while a group of scan-job routes (stopscanning, endscanjob, getimageid,
 * image/...) take the scanjob value instead. The POST operations read a Bare JSON body into a
 * typed settings object, with session and job taken from the URI.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;

using System;

namespace Renrilio.Torravo.WebToolkit.Json
{
    /// <summary>
    /// ServiceContract makes every member marked OperationContract an endpoint. WebGet and
    /// WebInvoke choose the HTTP method, and UriTemplate binds each {name} to the parameter with
    /// the same name. A query variable missing from a request arrives as null for a string
    /// parameter, so implementations must handle null as well as empty or unparsable text.
    /// </summary>
    [ServiceContract]
    public interface IScanServiceJson
    {
        /// <summary>
        /// Every option, including timeout and the yes/no style flags, comes in as text, so the
        /// implementation does any parsing. For example, a request with no timeout query value
        /// passes timeout as null.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "createsession?license={license}&app={app}&closeexisting={closeexisting}&locale={locale}&timeout={timeout}&customize={customize}&warndisableoption={warndisableoption}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        Result CreateSession(string license, string app, string closeexisting, string locale, string timeout, string customize, string warndisableoption);

        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "endsession?session={session}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        Result EndSession(string session);

        /// <summary>
        /// The ServiceKnownType entries register these types with the serializer, so an instance of
        /// any of them can be serialized where StatusResult is the declared return type. A returned
        /// object of an unlisted type that is not StatusResult itself would not be known to the
        /// serializer.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [ServiceKnownType(typeof(ScanResult))]
        [ServiceKnownType(typeof(MultipageIDResult))]
        [ServiceKnownType(typeof(LoadScannerResult ))]
        [ServiceKnownType(typeof(ScannerListV2Result ))]
        [ServiceKnownType(typeof(ScannerListResult ))]

        [WebGet(UriTemplate = "getstatus?session={session}&tokenid={tokenid}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        StatusResult GetStatus(string session, string tokenid);

        /// <summary>
        /// LoadScanner picks a scanner from a loadscanneroption string, while LoadScannerByName
        /// below picks one from a scannername string. Both return LoadScannerResult.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "loadscanner?session={session}&loadscanneroption={loadscanneroption}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        LoadScannerResult LoadScanner(string session, string loadscanneroption);

        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "loadscannerbyname?session={session}&scannername={scannername}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        LoadScannerResult LoadScannerByName(string session, string scannername);

        /// <summary>
        /// The declared return is the base type ScannerListBaseResult, and the two known types let
        /// either list shape be sent back.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [ServiceKnownType(typeof(ScannerListV2Result ))]
        [ServiceKnownType(typeof(ScannerListResult ))]
        [WebGet(UriTemplate = "getscannerlist?session={session}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        ScannerListBaseResult GetScannerList(string session);

        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "unloadscanner?session={session}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        Result UnloadScanner(string session);

        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "showscannerui?session={session}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        StatusResult ShowScannerUI(string session);

        /// <summary>
        /// The three tag setters share session and tagid but differ in how the value arrives. The
        /// string setter takes one value, the integer setter adds an index, and the rational setter
        /// passes numerator and denominator separately. All of them are strings until the
        /// implementation parses them.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "settagstringvalue?session={session}&tagid={tagid}&value={value}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        Result SetTagStringValue(string session, string tagid, string value);

        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "settagintegervalue?session={session}&tagid={tagid}&value={value}&index={index}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        Result SetTagIntegerValue(string session, string tagid, string value, string index);

        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "settagrationalvalue?session={session}&tagid={tagid}&numerator={numerator}&denominator={denominator}&index={index}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        Result SetTagRationalValue(string session, string tagid, string numerator, string denominator, string index);

        /// <summary>
        /// The index query value selects which entry of a tag is read. Like every other value here,
        /// it is text and may be null.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "gettag?session={session}&tagid={tagid}&index={index}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        TagResult GetTag(string session, string tagid, string index);

        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "getscannersettings?session={session}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        SettingStringResult GetScannerSettings(string session);

        /// <summary>
        /// Settings travel as a query string value, so the client must URL-encode them.
        /// GetScannerSettings above returns them as a SettingStringResult.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "setscannersettings?session={session}&option={option}&settings={settings}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        Result SetScannerSettings(string session, string option, string settings);

        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "createscanjob?session={session}&pages={pages}&filetype={filetype}&compression={compression}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        ScanResult CreateScanJob(string session, string pages, string filetype, string compression);

        /// <summary>
        /// The "*" template with Method OPTIONS matches an OPTIONS request to any path. It takes
        /// and returns a raw Message, so headers and body are built by hand rather than serialized.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "*", Method = "OPTIONS")]
        Message CorsOptionsRequest(Message inputMessage);

        /// <summary>
        /// With BodyStyle Bare, the POST body is the JSON object for ImportData itself, not wrapped
        /// in a parameter name. Only session comes from the query string.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "createimportjob?session={session}",
            BodyStyle = WebMessageBodyStyle.Bare,
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
	    ResponseFormat = WebMessageFormat.Json)]
        ScanResult CreateImportJob(string session, ImportData importData);

        /// <summary>
        /// StopScanning and EndScanJob are keyed only by scanjob, with no session parameter.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "stopscanning?scanjob={scanjob}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        ScanResult StopScanning(string scanjob);

        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "endscanjob?scanjob={scanjob}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        Result EndScanJob(string scanjob);

        /// <summary>
        /// This route takes the same ten values as the image/... GET below but answers with a
        /// FiltersResult in JSON instead of image bytes.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "getimageid?scanjob={scanjob}&imagenumber={imagenumber}&converttobinary={converttobinary}&filetype={filetype}&compression={compression}&rotation={rotation}&brightness={brightness}&contrast={contrast}&width={width}&height={height}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        FiltersResult GetImageID(string scanjob, string imagenumber, string converttobinary, string filetype, string compression, string rotation, string brightness, string contrast, string width, string height);

        /// <summary>
        /// There is no ResponseFormat or JSONPBehavior here, and a Stream return is written to the
        /// response body as it is. The HEAD operation that follows uses the identical template.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "image/{scanjob}/{imagenumber}?converttobinary={converttobinary}&filetype={filetype}&compression={compression}&rotation={rotation}&brightness={brightness}&contrast={contrast}&width={width}&height={height}")]
        Stream GetImage(string scanjob, string imagenumber, string converttobinary, string filetype, string compression, string rotation, string brightness, string contrast, string width, string height);

        /// <summary>
        /// The void return with Method HEAD gives a response with no body. Its template matches
        /// GetImage exactly, so both routes accept the same values.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "HEAD", UriTemplate = "image/{scanjob}/{imagenumber}?converttobinary={converttobinary}&filetype={filetype}&compression={compression}&rotation={rotation}&brightness={brightness}&contrast={contrast}&width={width}&height={height}")]
        void GetImageContentType(string scanjob, string imagenumber, string converttobinary, string filetype, string compression, string rotation, string brightness, string contrast, string width, string height);

        /// <summary>
        /// The two-segment {session}/{job} shape is also used by GetFiltersConfiguration, whose
        /// second segment is the literal filters.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "{session}/{job}")]
        Stream GetImportedFile(string session, string job);

        [OperationContract]
        [WebInvoke(Method = "HEAD", UriTemplate = "{session}/{job}")]
        void GetImportedFileContentType(string session, string job);

        /// <summary>
        /// GetImageByID and GetImageByIDContentType split the same template between GET and HEAD.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "image?session={session}&imageid={imageid}")]
        Stream GetImageByID(string session, string imageid);

        [OperationContract]
        [WebInvoke(Method = "HEAD", UriTemplate = "image?session={session}&imageid={imageid}")]
        void GetImageByIDContentType(string session, string imageid);

        /// <summary>
        /// On a GET, every parameter comes from the URI, so WrappedRequest affects no request body
        /// here, and the response stays bare. idlist is passed through as one string.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(
            UriTemplate = "getmultipageid?session={session}&idlist={idlist}&filetype={filetype}",
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        MultipageIDResult GetMultipageID(string session, string idlist, string filetype);

        /// <summary>
        /// Although ResponseFormat is Json, the Stream return means the body is written as raw
        /// bytes.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "{session}/{job}/{imageid}?filetype={filetype}&compression={compression}&width={width}&height={height}&annotations={annotations}",
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        Stream GetImageByIDEx(string session, String job, string imageid, string filetype, string compression, string width, string height, string annotations);

        /// <summary>
        /// Unlike the GET above, this HEAD template has no annotations query variable, so
        /// annotations is not bound on this route.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "{session}/{job}/{imageid}?filetype={filetype}&compression={compression}&width={width}&height={height}", Method = "HEAD")]
        void GetImageByIDExContentType(string session, String job, string imageid, string filetype, string compression, string width, string height);

        /// <summary>
        /// This POST has the same three-segment shape as the GET image route above and is told
        /// apart from it only by the HTTP method. The third segment is bound as imagenumber here,
        /// and the JSON body becomes FilterSettings.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "{session}/{job}/{imagenumber}",
            BodyStyle = WebMessageBodyStyle.Bare,
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [ServiceKnownType(typeof(FiltersResult))]
        FiltersResult ProcessPage(string session, string job, string imagenumber, FilterSettings filters);

        /// <summary>
        /// A single path segment is taken as the session, and the body is CloneSettings.
        /// ImageIDResult is registered as a known type for the CloneImageResult return.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "{session}",
            BodyStyle = WebMessageBodyStyle.Bare,
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [ServiceKnownType(typeof(ImageIDResult))]
        CloneImageResult CloneImage(string session, CloneSettings settings);

        /// <summary>
        /// The literal filters segment is what separates this route from GetImportedFile's
        /// {session}/{job}, which has the same two-segment shape.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "{session}/filters",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        FiltersConfigurationResult GetFiltersConfiguration(string session);

        /// <summary>
        /// offset and size select a slice of the image data, and encoding chooses how it is turned
        /// into text. All three are unparsed strings at this layer.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "getimagedatastring?session={session}&imageid={imageid}&offset={offset}&size={size}&encoding={encoding}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        ImageStringResult GetImageDataString(string session, string imageid, string offset, string size, string encoding);

        /// <summary>
        /// The caller supplies the boundary text used in the multipart body. The Stream return is
        /// written out raw.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "getmultipartformdata?session={session}&imageid={imageid}&boundary={boundary}")]
        Stream GetMultipartFormData(string session, string imageid, string boundary);

        /// <summary>
        /// CheckUpdate and PrepareUpdate share the UpdateSettings body type, while StartUpdate
        /// takes StartUpdateSettings. All three are POSTs with session in the query string.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebInvoke(UriTemplate = "checkupdate?session={session}",
            BodyStyle = WebMessageBodyStyle.Bare,
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        CheckUpdateResult CheckUpdate(string session, UpdateSettings settings);

        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebInvoke(UriTemplate = "prepareupdate?session={session}",
            BodyStyle = WebMessageBodyStyle.Bare,
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        PrepareUpdateResult PrepareUpdate(string session, UpdateSettings settings);

        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebInvoke(UriTemplate = "startupdate?session={session}",
            BodyStyle = WebMessageBodyStyle.Bare,
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        Result StartUpdate(string session, StartUpdateSettings settings);

        /// <summary>
        /// GetAnnotations and EditAnnotations share one template and are told apart only by GET
        /// versus POST. The POST reads an AnnotationSettings body and returns the same
        /// AnnotationsResult type.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "{session}/{job}/{imageid}/annotations",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        [ServiceKnownType(typeof(AnnotationsResult))]
        AnnotationsResult GetAnnotations(string session, String job, string imageid);

        [OperationContract]
        [WebInvoke(UriTemplate = "{session}/{job}/{imageid}/annotations",
            BodyStyle = WebMessageBodyStyle.Bare,
            Method = "POST",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [ServiceKnownType(typeof(AnnotationsResult))]
        AnnotationsResult EditAnnotations(string session, string job, string imageid, AnnotationSettings settings);

        /// <summary>
        /// This is the only parameter that is not a string. WCF's QueryStringConverter converts the
        /// value query text to bool, and text it cannot convert fails before the method is called.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "setusethunk?session={session}&value={value}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        Result SetUseThunk(string session,bool value);

        /// <summary>
        /// Reads back the flag set by SetUseThunk as a UseThunkResult.
        /// </summary>
        [OperationContract]
        [JSONPBehavior(Callback = "method")]
        [WebGet(UriTemplate = "getusethunk?session={session}",
            BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        UseThunkResult GetUseThunk(string session);
    }
}
