using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebToolkit.Annotations;
using Renrilio.Torravo.WebToolkit.Jobs;
using PixTools;
using PixTools.Annotation;
using PixTools.PixCore;
using PixTools.PixImaging;
using PixTools.PixScan;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace Renrilio.Torravo.WebToolkit
{
	/// <summary>
	/// Importing image and multipage files to MOC
	/// </summary>
	internal class ImportJob : Job
	{
		private const string originalFileExt = "orig";

		/// <summary>
		/// Held by an import for its whole run, since it sets and uses the process-wide PDF rendering settings
		/// </summary>
		private static readonly object pdfRenderingLock = new object();

		/// <summary>
		/// File name of original imported file
		/// </summary>
		private string originalFileName;
		private string contentType;

		/// <summary>
		/// File type of original imported file
		/// </summary>
		private FileType fileType;

		/// <summary>
		/// constructor: create new ImportJob
		/// </summary>
		/// <param name="jobNumber">new job number</param>
		/// <param name="importData">import data</param>
		public ImportJob(string sessionID, int jobNumber, System.Globalization.CultureInfo cultureInfo, ImportData importData)
			: base(sessionID, jobNumber)
		{
			this.ValidLicense = CCL.Instance.ValidBaseLicense;

			// start thread for importing
			this.JobThread = Common.CreateThread(cultureInfo, new ParameterizedThreadStart(this.ImportingThread));
			this.JobThread.Start(importData);
		}

		/// <summary>
		/// Starts no thread. Clone uses it and fills the pages and the original file itself.
		/// </summary>
		public ImportJob(string sessionID, int jobNumber) : base(sessionID, jobNumber)
		{
		}

		#region public methods

		/// <summary>
		/// clone existing job with new job number: used when notify task blocks
		/// </summary>
		/// <param name="jobNumber">new job number</param>
		/// <returns>cloned job</returns>
		public override IJob Clone(int jobNumber)
		{
			var job = new ImportJob(this.SessionID, jobNumber);
			
			this.ClonePages(job);

			// clone original file
			job.originalFileName = Common.GetInternalFilename(job.SessionID, job.JobID, -1, false, originalFileExt, "");
			// File.Copy throws if the target exists, so the cloned job must not already have an
			// original file.
			File.Copy(this.originalFileName, job.originalFileName);

			// A clone is complete at once, because its pages and original file were copied rather
			// than imported.
			job.Status = TaskStatus.Completed;

			return job;
		}

		public ImageStreamAndFileType GetImportedFile()
		{
			return new ImageStreamAndFileType { Stream = GetOriginalFileStream(), ContentType = contentType, FileType = fileType };
		}

		public string GetImportedFileContentType()
		{
			return contentType;
		}

		#endregion

		#region private methods and functions

		private void ImportingThread(object importData)
		{
			try
			{
				lock (pdfRenderingLock)
				{
					this.ImportPages(importData as ImportData);
				}
			}
			catch (Exception exception)
			{
				this.SetJobStatus(exception);
			}
			finally
			{
				// set on finishing only if it did not work already
				if (this.Status == TaskStatus.InProgress)
				{
					this.Status = TaskStatus.Error;
				}


				// destroy thread (it is running now)
				this.JobThread = null;

				// release data
				GC.Collect();
			}
		}


		/// <summary>
		/// Try to configure document rendering: setup or disable global PixToolsNet parameters, reset them on failure.<br />
		/// This is a well completely hackish mess, as the underlying library is, but here we go:<br />
		/// Storage of Image chain data kept at PixTools.PixScan.ReadFileDriver within dynamic binding of static PixColsWnd.dll lib.<br />
		/// This is emulation of get/set ReadFileDriver.PDFRendering with all caveats.
		/// </summary>
		private bool EnablePdfRendering(bool enable, PDFImportSettings pdfImportSettings)
		{
			WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, pdfImportSettings == null ? "PDFImportSettings: null": pdfImportSettings.ToString());
			
			if (pdfImportSettings == null) {
				pdfImportSettings = new PDFImportSettings();
			}

			// This check runs even when disabling, so a missing Rendering value fails every
			// import, not only PDF ones.
			if (pdfImportSettings.Rendering == null)
				throw new Exception("PixToolsForWeb: ImportData.PDF.Rendering is a required field and must be defined.");

			if (enable)
				if (pdfImportSettings.Resolution <= 0)
					throw new Exception("PixToolsForWeb: no data in page. ImportData.PDF.Resolution value must be greater than zero (0).");

			// PDFRendering is process-wide state shared by every job. It is read, changed and then
			// written back as a whole below; imports run one at a time under pdfRenderingLock.
			var pdfRenderingSettings = PixTools.PixScan.ReadFileDriver.PDFRendering;

			// When rendering is disabled the mode stays Off, but Resolution and
			// DetectPageResolution are still copied from the settings.
			PixPDFRendering pdfRenderingMode = PixPDFRendering.Off;

			if (enable)
			{
				switch (pdfImportSettings.Rendering.ToLower())
				{
					case "off":
						pdfRenderingMode = PixPDFRendering.Off;
						break;
					case "on":
						pdfRenderingMode = PixPDFRendering.On;
						break;
					case "enforce":
						pdfRenderingMode = PixPDFRendering.Enforce;
						break;
					default:
						throw new Exception("PixToolsForWeb: Unknown ImportData.PDF.Rendering value: " + pdfImportSettings.Rendering);
				}
			}
		
			pdfRenderingSettings.Rendering = pdfRenderingMode;
			pdfRenderingSettings.Resolution = pdfImportSettings.Resolution;
			pdfRenderingSettings.DetectPageResolution = pdfImportSettings.DetectPageResolution;
		
			PixTools.PixScan.ReadFileDriver.PDFRendering = pdfRenderingSettings;
		
			WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, string.Format("PDFRendering {{ enabled: {0}, Rendering: {1}, Resolution: {2}, DetectPageResolution: {3} }}", enable, pdfRenderingSettings.Rendering, pdfRenderingSettings.Resolution, pdfRenderingSettings.DetectPageResolution));
		
			// Returns the requested state, so the caller runs the open pre-test only when
			// rendering was asked for.
			return enable;
		}
		
		
		#region import file

		/// <summary>
		/// import files according to their attributes
		/// </summary>
		/// <param name="importData">import data</param>
		private void ImportPages(ImportData importData)
		{
			string fileName = this.SaveOriginalFile(importData.FileData);
			if (fileName == null)
			{
				WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, "ImportPages: Filename for decoded data is null");
				throw new ISISWebException(ISISWebErrorCode.UnknownError);
			}

			// prepare global PixToolsNet import settings
			
			if (EnablePdfRendering(importData.FileData.StartsWith("data:application/pdf"), importData.PDF)) {
				
				// PRE-TEST - Would selected global pdf rendering settings cause errors while importing the file?
				// This test is added to the import process for troubleshooting purposes related to document rendering.
				PixImageStorage storage = null;

				try
				{
					storage = PixImageStorage.Open(fileName);
				}
				catch (PixException exception)
				{

					// Some documents render fine elsewhere but fail when first imported here.
					// Notify the caller and, in this case, disable rendering and give it another shot.
					WebToolkitTracer.TraceEvent(TraceEventType.Error, 1, "Could not load PDF: " + exception.Message + " Disabling rendering.");
				
					// Only a PixException falls back to rendering off. Other exceptions propagate
					// and end the job.
					EnablePdfRendering(false, importData.PDF);
				}
				finally {
					if (storage != null)
						storage.CloseFile();
				}
			}

			// Clears the previous lock registrations before SplitMultipageFile registers locks for
			// this job's pages.
			Renrilio.Torravo.WebToolkit.Annotations.AnnotationLocker.Clear();

			if (importData.PageSplitting){
				this.SplitPages(fileName);
			}

			this.Status = TaskStatus.Completed;
		}

	
		/// <summary>
		/// Splitting pages to images within MOC
		/// </summary>
		/// <param name="fileName">original file name</param>
		private void SplitPages(string fileName)
		{
			PixImageStorage origStorage = null;
			try
			{
				origStorage = PixImageStorage.Open(fileName, PixFileAccess.Read);
				// Types the PixTools mapping does not know become FileType.NotSupported. Only Tiff
				// triggers annotation extraction.
				this.fileType = Common.PixFileTypeToFileType(origStorage.FileType, FileType.NotSupported);

 			}
			catch (Exception exception)
			{
				WebToolkitTracer.TraceEvent(TraceEventType.Error, 1, exception.Message); 
				// Any open failure is reported as an invalid import format. The real message goes
				// only to the trace.
				throw new ISISWebException(ISISWebErrorCode.UnsupportedFileType);
			}

			try
			{
				// split file to images
				this.SplitMultipageFile(origStorage);
			}
			finally
			{
				origStorage.Dispose();
			}
		}

		/// <summary>
		/// split multipage file: all pages will be stored as images
		/// </summary>
		/// <param name="storage">input image storage</param>
		private void SplitMultipageFile(PixImageStorage storage)
		{
			if (this.fileType == FileType.Tiff)
			{
				// All page lock objects are registered before the annotation files are written, so
				// anyone locking an annotation file finds the object even before that page has
				// been written.
				for (int pageIndex = 0; pageIndex < storage.Images.Count; pageIndex++)
				{
					Renrilio.Torravo.WebToolkit.Annotations.AnnotationLocker.SetLockObject(Common.GetInternalFilename(SessionID, this.JobID, pageIndex, Common.ImageFileKind.Original, "ann", ""));
				}

				// Walks the storage before the save loop below disposes its pages. As when it ran on
				// its own, a failure here loses the annotations, not the import.
				try
				{
					CreateAnnotationFiles(storage);
				}
				catch (Exception exc)
				{
					WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, exc.Message);
				}
			}

			// save page as image
			foreach (PixTools.PixImage image in storage.Images)
			{
				// NumberOfProcessedImages is incremented in SavePage, so this path index and the
				// metadata index stay equal for each page.
				var path = Common.GetInternalFilename(SessionID, this.JobID, this.NumberOfProcessedImages, false, Common.GetExtension(JobFileType), "");
				SavePage(image, path);
			}
		}

		/// <summary>
		/// save image to MOC
		/// </summary>
		/// <param name="image">image to save</param>
		private void SavePage(PixImage image, string path)
		{
			MetaData metaData;
			// Palette images are stored as RGB with Deflate compression instead of keeping the
			// palette.
			if(image.ColorFormat.Photometric == PixTools.PixPhotometric.Palette)
			{
				PixImageStorage.Save(image, (PixFileType)this.JobFileType, path, new PixCompressionSettings(PixTools.ColorFormat.Rgb, PixCompression.Deflate), OpenFileMode.WriteIfNotExisting, new ObfuscateIO(SessionID)).Dispose();
			}
			else
			{
				// if OCR need original image: save original content for further processing
				PixCompression saveCompression = (PixCompression)this.JobImageCompression;
				// Pages that were uncompressed in the source stay uncompressed, whatever the job
				// compression is.
				if (image.StorageInformation.OriginalCompressionSettings.Compression == PixCompression.NoCompression)
				{
					saveCompression = PixCompression.NoCompression;
				}
				PixImageStorage.Save(image, (PixFileType)this.JobFileType, path, new PixCompressionSettings(PixTools.ColorFormat.Empty, saveCompression), OpenFileMode.WriteIfNotExisting, new ObfuscateIO(SessionID)).Dispose();
			}

			// create meta data of image
			metaData = MetaDataHelper.CreateImageMetaData(image, null);
			// -1 marks imported pages as having no sheet or stream of origin.
			metaData.SheetNumber = -1;
			metaData.StreamID = -1;
			this.SaveMetaData(this.NumberOfProcessedImages, metaData);

			// The page is disposed here after saving, and its metadata is already stored.
			image.Dispose();

			// next image
			this.NumberOfProcessedImages++;
		}

		private void CreateAnnotationFiles(PixImageStorage imageStorage)
		{
			int pageIndex = 0;
			foreach (var image in imageStorage.Images)
			{
				try{
                    var annotationFilename = Common.GetInternalFilename(SessionID, this.JobID, pageIndex, Common.ImageFileKind.Original, "ann", "");
                    lock (Annotations.AnnotationLocker.GetLockObject(annotationFilename))
                    {
                        var annotationItems = Renrilio.Torravo.WebToolkit.Annotations.AnnotationFileReader.GetAnnotationItems(imageStorage.FileName, pageIndex);
                        var annotationDocument = new AnnotationDocument();
                        foreach (var item in annotationItems)
                        {
                            annotationDocument.Items.Add(item.Clone());
                        }
                        PixImageAnnotationStorage.Save(annotationDocument, annotationFilename, 0, new ObfuscateIO(SessionID));
                    }
				}
				catch(PixNotSupportedTagException exc){
                    // A page without annotation data is logged at Verbose level only and does not
                    // fail the import.
                    WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 1, exc.Message);  //GetAnnotationItems cannot get annotation items for a page due to PixLibrary was unable to find the appropriate tag
				}
				catch(PixCantOpenFileException exc){
                    WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 1, exc.Message);
				}
				// pageIndex advances even when a page fails, keeping annotation file names aligned
				// with page numbers.
				pageIndex++;
			}

		}

		/// <summary>
		/// save file to original file in MOC
		/// </summary>
		/// <param name="base64EncodedFile">file content</param>
		/// <returns>MOC file name</returns>
		private string SaveOriginalFile(string base64EncodedFile)
		{
			WebToolkitTracer.TraceInformation("Save original imported file");

			// get content type
			int contentTypeStart = base64EncodedFile.IndexOf(':') + 1;
			int contentTypeEnd = base64EncodedFile.IndexOf(';') + 1;
			int dataStart = base64EncodedFile.IndexOf(',');
			string encodingType = base64EncodedFile.Substring(contentTypeEnd, dataStart - contentTypeEnd).ToLowerInvariant();
			this.contentType = base64EncodedFile.Substring(contentTypeStart, contentTypeEnd - contentTypeStart - 1);

			// supports only base64 encoding
			if (!"base64".Equals(encodingType, StringComparison.InvariantCulture))
			{
				throw new ISISWebException(ISISWebErrorCode.UnsupportedEncoding);
			}

			// decode base64 file
			this.SaveDecodedFile(base64EncodedFile, dataStart);

			WebToolkitTracer.TraceInformation("Saved original file to {0}", this.originalFileName);

			return this.originalFileName;
		}

		/// <summary>
		/// save decoded file to MOC
		/// </summary>
		/// <param name="base64EncodedFile">orogianl file content</param>
		/// <param name="beginData">begin of data</param>
		private void SaveDecodedFile(string base64EncodedFile, int beginData)
		{
			// create decoding stream reader
			Base64DecoderStream decodingReader = new Base64DecoderStream(base64EncodedFile.Substring(beginData + 1));

			// create output file: avoid accessing for cloning while opening an image from file system
			this.originalFileName = Common.GetInternalFilename(SessionID, this.JobID, -1, false, originalFileExt, "");
			int imageSize = 0;
			// CreateNew throws if the file already exists, so each job writes its original file
			// exactly once.
			using (var outputStream = new FileStream(this.originalFileName, FileMode.CreateNew, FileAccess.Write))
			{
				// decode content with reader and write to tmp file
				while (true)
				{
					byte[] block = decodingReader.GetNext();
					// An empty block marks the end of the data. The return leaves the using block,
					// which closes the file.
					if (block.Length == 0)
					{
						return;
					}
					outputStream.Write(block, 0, block.Length);
					imageSize += block.Length;
				}
			}
		}
	
		/// <summary>
		/// read file from MOC to memory stream: used for downloading original file
		/// </summary>
		/// <returns>file content</returns>
		private MemoryStream GetOriginalFileStream()
		{
			MemoryStream result = new MemoryStream();

			using (FileStream inputFile = new FileStream(this.originalFileName, System.IO.FileMode.Open))
			{
				byte[] buffer = new byte[32768];
				int numRead;
				while ((numRead = inputFile.Read(buffer, 0, buffer.Length)) > 0)
				{
					result.Write(buffer, 0, numRead);
				}
			}
			// Rewinds so the caller reads the content from the start.
			result.Seek(0,SeekOrigin.Begin);
			return result;
		}

		#endregion

		#endregion
	}
}
