/*
 * Declares the WCF service contract for the scanning service. Every member carries
 * OperationContract, so each one is a remote operation whose request and reply are built from the
 * parameter and result types shown. Most operations are keyed by a session ID string that the
 * caller passes in. StopScanning, EndScanJob, GetImageID and GetImageStream take only a scan job
 * ID. The page, annotation and imported-file operations take a session and a job together. Image
 * and file operations name their output format through the FileType and ImageCompression enums.
 */
using System.ServiceModel;
using System.IO;

namespace Renrilio.Torravo.WebToolkit
{
	
	[ServiceContract]
	public interface IScanService
	{
		[OperationContract]
		Result CreateSession( string licenseKey, 
							  string applicationName,
							  bool closeExistingSession,
		                      string locale,
                              uint idleTimeoutMinutes,
		                      string customize,
		                      WarnOption warndisableoption,
                              bool remoteSession);
		[OperationContract]
		Result EndSession( string sessionID );
		/// <summary>
		/// GetStatus takes a token ID beside the session ID, and it is the only operation in this
		/// contract that does.
		/// </summary>
		[OperationContract]
		StatusResult GetStatus( string sessionID,
                                string tokenID );
		/// <summary>
		/// Two operations pick a scanner and both return LoadScannerResult: LoadScanner chooses by
		/// a LoadScannerOption member, and LoadScannerByName chooses by a scanner name string.
		/// </summary>
		[OperationContract]
		LoadScannerResult LoadScanner( string sessionID,
                                       LoadScannerOption loadScannerOption );
        [OperationContract]
        LoadScannerResult LoadScannerByName( string sessionID,
                                             string scannerName);
        /// <summary>
        /// GetScannerList and GetScannerListV2 take the same input but return different result
        /// types, so a client chooses the reply shape by the operation it calls.
        /// </summary>
        [OperationContract]
        ScannerListResult GetScannerList(string sessionID);

        [OperationContract]
        ScannerListV2Result GetScannerListV2(string sessionID);
		
		[OperationContract]
		Result UnloadScanner( string sessionID );
		
        [OperationContract]
		StatusResult ShowScannerUI( string sessionID );
		
		/// <summary>
		/// Tag values are set per type: a string, an integer, or a rational given as numerator and
		/// denominator. The integer and rational setters also take an index, and the string setter
		/// does not.
		/// </summary>
		[OperationContract]
		Result SetTagStringValue( string sessionID,
                                  int tagID, 
                                  string value );
		
		[OperationContract]
		Result SetTagIntegerValue(	string sessionID,
                                  int tagID,
                                  int value,
                                  int index );
		
		[OperationContract]
		Result SetTagRationalValue( string sessionID,
                                    int tagID,
                                    int numerator,
                                    int denominator,
                                    int index );
		
		/// <summary>
		/// GetTag takes the same tag ID and index pair that the integer and rational setters use.
		/// </summary>
		[OperationContract]
		TagResult GetTag( string sessionID,
                          int tagID,
                          int index );
		
		[OperationContract]
		SettingStringResult GetScannerSettings(string sessionID);
		
		/// <summary>
		/// Scanner settings travel as one string together with a SetScannerSettingsOption (Begin,
		/// Append or AppendLast). GetScannerSettings hands them back as a SettingStringResult.
		/// </summary>
		[OperationContract]
		Result SetScannerSettings( string sessionID, 
                                   SetScannerSettingsOption settingsOption,
                                   string settings );
		
		/// <summary>
		/// numberOfPages is a signed int, and fileType and imageCompression select the output
		/// format of the job's images.
		/// </summary>
		[OperationContract]
		ScanResult CreateScanJob(string sessionID, 
                                 int numberOfPages,
                                 FileType fileType,
                                 ImageCompression imageCompression);


		[OperationContract]
		ScanResult CreateImportJob(string sessionID,
                                   ImportData importData);
		
		[OperationContract]
		CloneImageResult CloneImage( string sessionID, 
                                     CloneSettings settings);
		
		/// <summary>
		/// ProcessPage takes the page number as a string, unlike GetImageID and GetImageStream,
		/// which take an int image number.
		/// </summary>
		[OperationContract]
		FiltersResult ProcessPage( string session,
                                   string job,
                                   string pagenumber,
                                   FilterSettings filters );
		
		[OperationContract]
		Result SetAnnotationMode( string session,
                                  string job,
                                  string annotations );
		
		[OperationContract]
		AnnotationsResult GetAnnotations( string session,
                                          string job,
                                          string imageid );
		
		[OperationContract]
		AnnotationsResult EditAnnotations( string session, 
                                           string job,
                                           string imageid,
                                           AnnotationSettings settings );
		
		[OperationContract]
		FiltersConfigurationResult GetFiltersConfiguration(string session);
		
		[OperationContract]
		ScanResult StopScanning(string scanJobID);
		
		[OperationContract]
		Result EndScanJob(string scanJobID);
		
		/// <summary>
		/// GetImageID and GetImageStream take the same ten parameters in the same order. The first
		/// returns a FiltersResult, and the second returns an ImageStreamAndFileType. Width and
		/// height are unsigned.
		/// </summary>
		[OperationContract]
		FiltersResult GetImageID(	string scanJobID,
                                  int imageNumber,
                                  bool convertToBinary,
                                  FileType fileType,
                                  ImageCompression imageCompression,
                                  ImageRotation rotation,
                                  int brightness,
                                  int contrast,
                                  uint width,
                                  uint height );
		
        /// <summary>
        /// Addresses an image by session and image ID rather than by job and image number, and adds
        /// an annotations string to the format and size arguments.
        /// </summary>
        [OperationContract]
		ImageStreamAndFileType GetImageStreamByID( string sessionID, 
                                                   string imageID,
                                                   FileType fileType,
                                                   ImageCompression compression,
                                                   uint width,
                                                   uint height,
                                                   string annotations );
		
        [OperationContract]
        ImageStreamAndFileType GetImageStream(  string scanJobID,
                                                int imageNumber,
                                                bool convertToBinary,
                                                FileType fileType,
                                                ImageCompression imageCompression,
                                                ImageRotation rotation,
                                                int brightness,
                                                int contrast,
                                                uint width,
                                                uint height );
		
        [OperationContract]
        ImageStreamAndFileType GetImportedFileStream( string session, string job );

		[OperationContract]
		string GetImportedFileContentType(string session, string job);

		/// <summary>
		/// Takes an array of image IDs and a single FileType for the combined result.
		/// </summary>
		[OperationContract]
		MultipageIDResult GetMultipageID( string sessionID,
                                        string[] idList,
                                        FileType fileType );
		
		/// <summary>
		/// Takes an offset and a size, plus a DataEncoding (Base16 or Base64) for the text form of
		/// the returned data.
		/// </summary>
		[OperationContract]
		ImageStringResult GetImageDataString( string sessionID, 
                                              string imageID,
                                              int offset,
                                              int size,
                                              DataEncoding dataEncoding );
		
		/// <summary>
		/// Returns a raw Stream rather than a result type. multiPartBoundary is the boundary string
		/// of a multipart/form-data body.
		/// </summary>
		[OperationContract]
		Stream GetMultipartFormData( string sessionID, 
                                     string imageID,
                                     string multiPartBoundary );
		
		/// <summary>
		/// CheckUpdate and PrepareUpdate take UpdateSettings, while StartUpdate takes
		/// StartUpdateSettings.
		/// </summary>
		[OperationContract]
		CheckUpdateResult CheckUpdate( string sessionID, UpdateSettings settings );
		
		[OperationContract]
		PrepareUpdateResult PrepareUpdate( string sessionID, UpdateSettings settings );
		
		[OperationContract]
		Result StartUpdate( string sessionID, StartUpdateSettings settings );
		
		/// <summary>
		/// Returns void and takes no session ID, so the caller gets no result object back.
		/// </summary>
		[OperationContract]
		void ExeStart( int startCount );
		
        /// <summary>
        /// SetUseThunk and GetUseThunk form a pair: the setter takes a bool, and the getter returns
        /// a UseThunkResult.
        /// </summary>
        [OperationContract]
        Result SetUseThunk(string sessionID, bool value);

        [OperationContract]
        UseThunkResult GetUseThunk(string sessionID);
    }
}
