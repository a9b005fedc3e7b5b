using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebToolkit.Annotations;
using Renrilio.Torravo.WebToolkit.Filters;
using PixTools;
using PixTools.Annotation;
using PixTools.PixImaging;
using PixTools.PixScan;

namespace Renrilio.Torravo.WebToolkit
{
    /// <summary>
    /// Base for jobs: it holds page storage, status and page processing, and leaves cloning of the
    /// whole job to subclasses.
    /// </summary>
    public abstract class Job : IJob
    {
        /// <summary>
        /// Count of pages stored for this job; valid image numbers run from 0 to this value minus
        /// one. It has a public setter so that CloneImage can increase it on a target job reached
        /// only through IJob.
        /// </summary>
        public int NumberOfProcessedImages { get; set; }

        public string JobID { get; private set; }

        public string SessionID { get; private set; }

        public TaskStatus Status { get; protected set; }

        public bool IsInProgress
        {
            get { return Status == TaskStatus.InProgress; }
        }

        /// <summary>
        /// When false, ProcessPage stamps every page it processes, whatever the caller passes.
        /// </summary>
        protected bool ValidLicense { get; set; }

        /// <summary>
        /// Set to true by Stop and never reset here. End sets it before joining JobThread, so End
        /// only returns once the code on that thread finishes.
        /// </summary>
        protected bool StopStatus { get; set; }

        /// <summary>
        /// Failure recorded by SetJobStatus and rethrown by ThrowException.
        /// </summary>
        protected Exception JobException { get; set; }

        /// <summary>
        /// Stored file type of the job's pages. ProcessPage compares the requested output with this
        /// value, and with JobImageCompression, to decide whether a new file must be written.
        /// </summary>
        protected FileType JobFileType { get; set; }

        protected ImageCompression JobImageCompression { get; set; }

        protected Thread JobThread { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session">Identifier of the session this job belongs to.</param>
        /// <param name="jobNumber">Identifier of the job within the session.</param>
        protected Job(string session, int jobNumber)
        {
            SessionID = session;
            // A new job starts InProgress, so IsInProgress is true until a subclass changes
            // Status.
            Status = TaskStatus.InProgress;

            JobFileType = FileType.Tiff;
            JobImageCompression = ImageCompression.AutoDetect;

            // The job ID is derived from the session ID and the job number, and both IDs also form
            // the job's storage directory path.
            JobID = SessionHelper.CreateNewJobID(SessionID, jobNumber);
        }

        /// <summary>
        /// This method is used in order to stop the job but keep it alive
        /// for proper package/Information retrieval.
        /// </summary>
        public void Stop()
        {
            // Only raises the flag; the thread, the stored files and both IDs stay in place until
            // End.
            StopStatus = true;
        }

        /// <summary>
        /// Gracefully stops the scanning job and cleans up all resources.
        /// </summary>
        public void End()
        {
            try
            {
                // The flag is raised before Join so that the worker can see it while End waits.
                // Clearing JobThread afterwards makes a repeated End skip the join.
                if (JobThread != null)
                {
                    Stop();
                    JobThread.Join(); // wait for the thread the terminate
                    JobThread = null;
                }

                // Deletion needs both IDs to be longer than 8 characters. It also needs the
                // resolved directory path to be longer than 20 characters and to contain the
                // session ID, compared in upper case so that case differences still match. If any
                // of these fails, the files are left on disk.
                if (SessionID != null && SessionID.Length > 8 &&
                    JobID != null && JobID.Length > 8)
                {
                    //Extra checking added to make sure no collateral damage
                    string jobStorage = Path.GetFullPath(Common.GetJobStorageDirectory(SessionID, JobID));
                    var path = jobStorage.ToUpper();
                    if (path.Length > 20 && path.Contains(SessionID.ToUpper()))
                    {
                        try
                        {
                            // Recursive delete of the whole job directory, including images,
                            // metadata and annotation files. An IOException is only traced, so End
                            // still completes; other exceptions propagate after the finally block.
                            Directory.Delete(jobStorage, true);
                        }
                        catch (IOException e)
                        {
                            WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, e.ToString());
                        }
                    }
                }
            }
            finally
            {
                // The IDs are cleared even when deletion throws. A second End then fails the
                // length checks on null IDs and deletes nothing.
                JobID = null;
                SessionID = null;
            }
        }

        /// <summary>
        /// Loads a page by number, or from the path given as imageID, then filters or transforms it
        /// and optionally stamps it. It returns the page's location, format, metadata, filter
        /// results and annotations. A new file is written only when something changed.
        /// </summary>
        public ImageInformation ProcessPage(int imageNumber, string imageID, bool convertToBinary, FileType fileType,
                                            ImageCompression imageCompression, ImageRotation rotation, int brightness,
                                            int contrast, uint width, uint height, bool invalidApplicationLicense,
                                            bool temporaryExtension, FilterSettings filters)
        {
            // The stamp is needed when either the job's license or the caller's application
            // license is invalid. It can also become true further down when the filters need an IP
            // license.
            bool addDemoStamp = !ValidLicense || invalidApplicationLicense;
            ImageInformation imageInfo = new ImageInformation();

            string msg = string.Format("ProcessPage: imageNumber={0}, imageID={1}, convertToBinary={2}, fileType={3}, " +
                                       "imageCompression={4}, rotation={5}, brightness={6}, contrast={7}, width={8}, height={9}, " +
                                       "addDemoStamp={10}, temporaryExtension={11}",
                                       imageNumber, imageID, convertToBinary, fileType,
                                       imageCompression, rotation, brightness, contrast, width, height,
                                       addDemoStamp, temporaryExtension);
            WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 1, msg);

            bool applyAnnotations = false;
            // Annotations are burnt in only when a filter named "annotations" has a "mode"
            // property whose value is exactly "1". A missing filter or property leaves mode "0".
            // For example, mode "2" or "true" leaves applyAnnotations false.
            if (filters != null && filters.Filters != null && filters.Filters.Length > 0)
            {
                string mode = "0";
                var annotationsFilter = filters.Filters.ToList().Find(x => x.Name == "annotations");
                if (annotationsFilter != null && annotationsFilter.Properties != null)
                {
                    var valueFilter = annotationsFilter.Properties.FirstOrDefault(v => v.Name == "mode");
                    if (valueFilter != null)
                    {
                        mode = valueFilter.Value;
                    }
                }

                applyAnnotations = (mode == "1");
            }

            WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, string.Format("ProcessPage: applyAnnotations={0}", applyAnnotations));

            // With 3 stored pages, numbers 0, 1 and 2 pass, while -1 and 3 throw FileReadError.
            // This check comes after the filter parsing and logging above.
            if (imageNumber < 0 || imageNumber >= NumberOfProcessedImages)
                throw new ISISWebException(ISISWebErrorCode.FileReadError);

            // An empty imageID selects the page's original internal file with the job's extension.
            // Any other imageID is used directly as the file path and is checked next.
            imageInfo.ImageUrl = string.IsNullOrEmpty(imageID)
                                 ? Common.GetInternalFilename(SessionID, JobID, imageNumber, false,
                                        Common.GetExtension(JobFileType))
                                 : imageID;

            var dir = Path.GetFullPath(Common.GetJobStorageDirectory(SessionID, JobID));
            // Both paths are fully resolved before the case-insensitive prefix test, so an imageID
            // that resolves outside the job directory is rejected with FileReadError.
            if (!Path.GetFullPath(imageInfo.ImageUrl).StartsWith(dir, true, null))
                throw new ISISWebException(ISISWebErrorCode.FileReadError);

            PixImage img = null;
            string imageUrl = imageInfo.ImageUrl;
            try
            {
                img = new PixImage(imageUrl, 0, new ObfuscateIO(SessionID));
                img.ForceLoad();

                // The source's file type, compression and color format are captured before img may
                // be replaced. They later choose the output format and detect a color change.
                PixFileType pixFileType = img.StorageInformation.FileType;
                PixCompression pixCompression = img.StorageInformation.OriginalCompressionSettings.Compression;
                PixTools.ColorFormat pixColorFormat = img.ColorFormat;

                // An empty result keeps Image null unless the filter or transform step below fills
                // it.
                IpProcessorResult result = new IpProcessorResult();
                string annotationFileName = Common.GetInternalFilename(SessionID, JobID, imageNumber, Common.ImageFileKind.Original, "ann");
                // The filter pipeline runs whenever filter settings are supplied. In that case
                // convertToBinary, rotation, brightness, contrast, width and height are not used,
                // and they are applied only in the else branch.
                if (filters != null || applyAnnotations)
                {
                    var ipProcessor = new IPProcessor
                    {
                        CommonFilterSettings = new Dictionary<string, string> 
                        {
                            {"imageNumber", imageNumber.ToString()},
                            {"sessionId", SessionID},
                            {"annotationFilename", annotationFileName},
                            {"annotationRotate", "1"},
                            {"annotationSyncId", imageID}
                        }
                    };

                    // These values go into AnnotationManager.Properties, which is reached through
                    // the type rather than through this job, so each call overwrites what the
                    // previous call stored.
                    AnnotationManager.Properties[AnnotationManager.SessionId] = SessionID;
                    AnnotationManager.Properties[AnnotationManager.JobId] = JobID;
                    AnnotationManager.Properties[AnnotationManager.Filename] = annotationFileName;
                    AnnotationManager.Properties[AnnotationManager.ImageNumber] = imageNumber;
                    AnnotationManager.Properties[AnnotationManager.Rotate] = true;
                    AnnotationManager.Properties[AnnotationManager.SyncId] = imageID;

                    if (applyAnnotations)
                    {
                        // Burning annotations in sets the filters' annotationRotate to "0". It
                        // also marks the page modified, so the result is always saved under the
                        // Processed file kind.
                        ipProcessor.CommonFilterSettings["annotationRotate"] = "0";

                        imageInfo.ModifiedImage = applyAnnotations;

                        ipProcessor.AnnotationProcessorSettings = new Dictionary<string, string>
                        {
                            {"imageNumber", imageNumber.ToString()},
                            {"sessionId", SessionID},
                            {"annotationFilename", annotationFileName}
                        };

                        if (filters == null)
                        {
                            filters = new FilterSettings();
                            filters.Filters = new Filter[0];
                        }
                    }

                    if (filters != null)
                    {
                        // Evaluated only while no stamp is pending; filters that need an IP
                        // license add the stamp when that license is not valid.
                        if (!addDemoStamp && !CCL.Instance.ValidIpLicense && IPProcessor.RequireIpLicense(filters.Filters))
                        {
                            addDemoStamp = true;
                        }

                        // An ImageOutput section in the filter settings overrides the caller's
                        // file type and compression.
                        if (filters.ImageOutput != null)
                        {
                            imageCompression = filters.ImageOutput.Compression;
                            fileType = filters.ImageOutput.FileType;
                        }
                    }

                    result = ipProcessor.ApplyFilters(img, filters.Filters);
                }
                else
                {
                    // Returns img itself when every transform argument is neutral, so the
                    // comparison below then sees no change.
                    result.Image = TransformAndAnalyzeImage(convertToBinary, rotation,
                                                            brightness, contrast, width, height, img);
                }

                PixTools.Annotation.AnnotationDocument annotationDoc = null;
                // The annotations are cloned now, because the result image can be disposed below
                // before the annotations are copied into imageInfo.
                if (result.Image != null && result.Image.Annotations != null)
                {
                    annotationDoc = result.Image.Annotations.Clone();
                }

                // A result that differs from the source replaces it; the source is disposed first
                // and the page counts as modified.
                if (result.Image != null && !Common.AreImagesEqual(img, result.Image))
                {
                    img.Dispose();
                    img = result.Image;

                    imageInfo.ModifiedImage = true;
                }

                if (addDemoStamp)
                {
                    // AddDemoStamp returns null when the scaled stamp does not fit inside the
                    // image, and the unstamped image is then kept.
                    var stampedImg = AddDemoStamp(img);
                    if (stampedImg != null)
                    {
                        img.Dispose();
                        img = stampedImg;

                        imageInfo.ModifiedImage = true;
                    }
                }

                if (convertToBinary)
                {
                    if ((pixCompression == PixCompression.Jpeg) ||
                        (pixCompression == PixCompression.SanerenJpeg))
                    {
                        // In the case we convert a (color/gray) image to binary
                        // we change the compression to G4 instead of JPEG because
                        // we support only black/white images for JPEG compression
                        pixCompression = PixCompression.CompressG4;
                    }
                }
                // Resolves the requested file type and compression against those of the source.
                // Both are passed by ref, so either may change here.
                Common.GetFileTypeAndCompression(ref fileType, ref imageCompression,
                                                 Common.PixFileTypeToFileType(pixFileType),
                                                 Common.PixCompressionToImageCompression(pixCompression));

                // A change of file type always forces a rewrite. A change of compression forces
                // one only when the job has a fixed compression. For example, with a
                // Tiff/AutoDetect job, a Jpeg request rewrites the page, while a Tiff request with
                // G4 does not.
                if (fileType != JobFileType ||
                    (imageCompression != JobImageCompression &&
                     JobImageCompression != ImageCompression.AutoDetect))
                {
                    imageInfo.ModifiedImage = true;
                }

                if (imageInfo.ModifiedImage)
                {
                    // The new name uses the Processed kind when annotations were burnt in and
                    // ProcessedStep otherwise. It gets a "TMP" extension for temporary output, and
                    // the source path is passed along as well.
                    imageInfo.ImageUrl = Common.GetInternalFilename(SessionID, JobID, imageNumber,
                                                                    applyAnnotations
                                                                        ? Common.ImageFileKind.Processed
                                                                        : Common.ImageFileKind.ProcessedStep,
                                                                    temporaryExtension ? "TMP" : Common.GetExtension(fileType),
                                                                    imageUrl);

                    var outputIo = new ObfuscateIO(SessionID);

                    if (img.ColorFormat != pixColorFormat)
                    {
                        // When processing changed the color format to three samples per pixel, a
                        // G4 request is lowered to G3.
                        if (img.ColorFormat.SamplesPerPixel == 3 && imageCompression == ImageCompression.G4)
                        {
                            imageCompression = ImageCompression.G3;
                        }
                    }
                    PixImage saveImg = PixImageStorage.Save(img, (PixFileType)fileType, imageInfo.ImageUrl,
                                                            new PixCompressionSettings(PixTools.ColorFormat.Empty, (PixCompression)imageCompression),
                                                            OpenFileMode.None, outputIo);

                    if (!temporaryExtension)
                    {
                        // Annotations are copied into the TIFF header only for non-temporary
                        // output.
                        AnnotationManager.AddAnnotationsToTiffHeader(annotationFileName, imageInfo.ImageUrl, outputIo);
                    }

                    img.Dispose();
                    img = saveImg;
                }

                imageInfo.ImageNumber = imageNumber;
                // The info is taken from the final image, so its size reflects any scaling,
                // filtering or stamp.
                imageInfo.ImageInfo = CreateImageInfo(img, fileType, imageCompression);
                imageInfo.MetaData = GetMetaData(imageNumber);
                imageInfo.FiltersResults = result.FiltersResults;
                if (annotationDoc != null && annotationDoc.Items != null && annotationDoc.Items.Count > 0)
                {
                    imageInfo.Annotations = AnnotationSettingsFactory.CreateAnnotationSettings(annotationDoc.Items);
                }
                else
                {
                    // When there are no annotations, an empty array is returned instead of null.
                    imageInfo.Annotations = new AnnotationSettings { Annotations = new AnnotationItemSettings[0] };
                }
            }
            finally
            {
                // Whichever image is current, whether the source, a result or the saved copy, is
                // disposed here. imageInfo holds only values copied out of it.
                if (img != null)
                {
                    img.Dispose();
                    img = null;
                }
            }

            return imageInfo;
        }

        public MetaData GetMetaData(int imageNumber)
        {
            // Reads the page's metadata file. LoadMetaData opens it with FileMode.Open, so a
            // missing file throws.
            string filename = Common.GetJobMetadataFilename(SessionID, JobID, imageNumber);

            return MetaDataHelper.LoadMetaData(filename);
        }

        /// <summary>
        /// This method creates a new empty Job object based on the current
        /// Jobs parameters. he newly created Job will have the same parameters
        /// as the current job instance. All image-related data
        /// (e.g., images (pages), metadata) will be cloned from this job instance.
        /// </summary>
        /// The caller is responsible for starting the new job.
        /// <param name="jobNumber">Position of the new job in the current session.</param>
        /// <returns>Cloned job instance of this Job.</returns>
        public abstract IJob Clone(int jobNumber);

        /// <summary>
        /// This method clones an image and its associated metadata (whether available)
        /// to the specified job.
        /// </summary>
        /// <param name="fileData">Image file to be cloned.</param>
        /// <param name="targetJobParam">Job receiving the image; the current job when null.</param>
        /// <param name="imageIDOrNumber">Number of the image to be cloned when no file data is given.</param>
        /// <returns>Position of the cloned image in the target job.</returns>
        public int CloneImage(ImageFileData fileData, IJob targetJobParam, string imageIDOrNumber)
        {
            // With no target given, the copy is appended to this same job.
            IJob targetJob = targetJobParam ?? this;

            string imageFilename;
            int imageNumber;
            if (fileData == null)
            {
                // The number is parsed from the string. A non-numeric string throws
                // FormatException, and a null string yields 0.
                imageNumber = Convert.ToInt32(imageIDOrNumber);
                imageFilename = Common.GetInternalFilename(SessionID, JobID, imageNumber, false,
                                Common.GetExtension(JobFileType));
            }
            else
            {
                imageFilename = fileData.FileName;
                imageNumber = fileData.ImageNumber;
            }

            if (imageNumber < 0 || imageNumber >= NumberOfProcessedImages)
                throw new ISISWebException(ISISWebErrorCode.FileReadError);

            var dir = Common.GetJobStorageDirectory(SessionID, JobID);
            // The given filename must start with the job directory, compared case-insensitively as
            // written, without resolving it to a full path first.
            if (!imageFilename.StartsWith(dir, true, null))
                throw new ISISWebException(ISISWebErrorCode.FileReadError);

            try
            {
                // The copy is numbered with the target's current page count, so it is appended at
                // the end. For example, a target with 4 pages receives page 4, and 4 is returned.
                // The extension comes from this job's file type.
                string destFile =
                    Common.GetInternalFilename(SessionID, targetJob.JobID, targetJob.NumberOfProcessedImages, false,
                                               Common.GetExtension(JobFileType));
                // File.Copy is called without overwrite, so an existing destination file throws.
                File.Copy(imageFilename, destFile);

                string metadataFilename = Common.GetJobMetadataFilename(SessionID, JobID, imageNumber);
                string targetMetadataFilename = Common.GetJobMetadataFilename(SessionID, targetJob.JobID, targetJob.NumberOfProcessedImages);
                // The metadata file must exist for the copy to succeed; the annotation file below
                // is copied only when present.
                File.Copy(metadataFilename, targetMetadataFilename);

                string annotationFilename = Common.GetJobAnnotationFilename(SessionID, JobID, imageNumber);
                if (File.Exists(annotationFilename))
                {
                    string targetAnnotationFilename = Common.GetJobAnnotationFilename(SessionID, targetJob.JobID, targetJob.NumberOfProcessedImages);
                    File.Copy(annotationFilename, targetAnnotationFilename);
                }
            }
            catch (Exception e)
            {
                // On failure the target's page counter is left unchanged and the exception is
                // rethrown after tracing.
                WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, e.ToString());
                throw;
            }

            targetJob.NumberOfProcessedImages++;
            return (targetJob.NumberOfProcessedImages - 1);
        }

        public void ThrowException()
        {
            // Lets the caller raise a failure recorded by SetJobStatus; it does nothing when no
            // failure was recorded.
            if (JobException != null)
                throw JobException;
        }

        protected void ClonePages(IJob targetJob)
        {
            // Pages 0 to N-1 are copied in order and each is appended to the target. The
            // invariant-culture string parses back in CloneImage regardless of the current
            // culture.
            for (int i = 0; i < NumberOfProcessedImages; i++)
            {
                CloneImage(null, targetJob, i.ToString(CultureInfo.InvariantCulture));
            }
        }

        protected void SetJobStatus(Exception ex)
        {
            // The exception is always recorded. An ISISWebException changes Status only when its
            // code is ScanCancelError, which gives Cancelled. Other codes leave Status as it was,
            // for example still InProgress. Any other exception type gives Error.
            JobException = ex;
            var isisException = ex as ISISWebException;
            if (isisException != null)
            {
                if (isisException.ErrorCode == ISISWebErrorCode.ScanCancelError)
                    Status = TaskStatus.Cancelled;
            }
            else
            {
                Status = TaskStatus.Error;
            }
        }

        protected void SaveMetaData(int imageNumber, MetaData metadata)
        {
            try
            {
                // Any failure is traced and replaced by ImageMetadataCannotBeSavedError, so the
                // original exception appears only in the trace.
                var filename = Common.GetJobMetadataFilename(SessionID, JobID, imageNumber);
                MetaDataHelper.SaveMetaData(metadata, filename);
            }
            catch (Exception e)
            {
                WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, e.ToString());
                throw new ISISWebException(ISISWebErrorCode.ImageMetadataCannotBeSavedError);
            }
        }

        private static void SetTransformRotation(PixImageTransformer transform, ImageRotation rotation)
        {
            // Rotate0 and any unlisted value leave the transformer's orientation unset. 90 maps to
            // Left, 180 to Bottom and 270 to Right.
            switch (rotation)
            {
                case ImageRotation.Rotate0:
                    break;
                case ImageRotation.Rotate90:
                    transform.Orientation = PixTools.PixOrientation.Left;
                    break;
                case ImageRotation.Rotate180:
                    transform.Orientation = PixTools.PixOrientation.Bottom;
                    break;
                case ImageRotation.Rotate270:
                    transform.Orientation = PixTools.PixOrientation.Right;
                    break;
                default:
                    break;
            }
        }

        private static Bitmap ScaleBitmap(Bitmap bitmap, int percent)
        {
            int origX = bitmap.Width;
            int origY = bitmap.Height;

            // Integer arithmetic truncates; for example, 400x200 at 37 percent gives 148x74.
            int newX = origX * percent / 100;
            int newY = origY * percent / 100;

            // The output is always 24-bit RGB filled with white first, so transparent parts of the
            // source end up white. AddStamp relies on this when it tests for white pixels.
            Bitmap scaled = new Bitmap(newX, newY, PixelFormat.Format24bppRgb);
            using (Graphics grfx = Graphics.FromImage(scaled))
            using (SolidBrush brush = new SolidBrush(Color.White))
            {
                grfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
                grfx.FillRectangle(brush, new Rectangle(0, 0, newX, newY));
                grfx.DrawImage(bitmap,
                               new Rectangle(0, 0, newX, newY),
                               new Rectangle(0, 0, origX, origY),
                               GraphicsUnit.Pixel);
            }

            return scaled;
        }

        private PixImage AddDemoStamp(PixImage image)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }

            PixImage stampedImage = null;
            Bitmap origBitmap = null;
            try
            {
                using (Bitmap demoStamp = Common.LoadBitmapFromResources("Renrilio.Torravo.WebToolkit.Assets.DemoStamp.png"))
                {
                    // The demo stamp is scaled to a quarter of the size of the image
                    int ratioX = (int)(image.Width * 100 / 4f) / demoStamp.Width;
                    int ratioY = (int)(image.Height * 100 / 4f) / demoStamp.Height;
                    int ratio = ratioX < ratioY ? ratioX : ratioY;
                    // Zero occurs when a quarter of the image is smaller than one percent of the
                    // stamp in either direction.
                    if (ratio == 0)
                    {
                        throw new Exception("The image obtained after applying the filters is too small.");
                    }

                    using (Bitmap scaledStamp = ScaleBitmap(demoStamp, ratio))
                    {
                        // The stamp is drawn only when it is strictly smaller in both directions.
                        // Otherwise origBitmap stays null and the method returns null.
                        if (scaledStamp.Width < image.Width && scaledStamp.Height < image.Height)
                        {
                            SecureRandom randomGenerator = new SecureRandom();

                            origBitmap = image.GetBitmap();

                            // Formats that AddStamp cannot write are replaced by an RGB copy of
                            // the image.
                            if (!IsSupportedPixelFormat(origBitmap.PixelFormat))
                            {
                                origBitmap.Dispose();
                                origBitmap = image.GetBitmap(PixTools.ColorFormat.Rgb);
                            }

                            // Clear any unmanaged memory that may be held from the file
                            image.UnloadFromMemory();

                            // The modulo keeps the stamp inside the image. The divisor is positive
                            // because of the size check above. For example, a width of 2000 and a
                            // stamp width of 500 give a start column from 0 to 1499.
                            int stampPosX = randomGenerator.Next(0, origBitmap.Width) % (origBitmap.Width - scaledStamp.Width);
                            int stampPosY = randomGenerator.Next(0, origBitmap.Height) % (origBitmap.Height - scaledStamp.Height);

                            AddStamp(origBitmap, scaledStamp, stampPosX, stampPosY);
                        }
                    }
                }

                if (origBitmap != null)
                {
                    // A new image is built from the stamped bitmap; the bitmap itself is always
                    // disposed in the finally block.
                    stampedImage = new PixImage();
                    stampedImage.Import(origBitmap);
                }
            }
            finally
            {
                if (origBitmap != null)
                {
                    origBitmap.Dispose();
                }
            }

            return stampedImage;
        }

        private bool SameColor(Color c1, Color c2)
        {
            // Compares all four channels including alpha; ScaleBitmap output is opaque, so it
            // matches Color.White when RGB is 255.
            return (c1.R == c2.R && c1.G == c2.G && c1.B == c2.B && c1.A == c2.A);
        }

        private PixImage TransformAndAnalyzeImage(bool convertToBinary, ImageRotation rotation,
                                      int brightness, int contrast, uint width, uint height,
                                      PixImage image)
        {
            // Image to return
            PixImage retImage = image;

            // Brightness and contrast must each be between 0 and 100, and 0 means no change.
            if (brightness < 0 || brightness > 100 || contrast < 0 || contrast > 100)
                throw new ISISWebException(ISISWebErrorCode.InvalidArgument);

            // Check if any of the parameters have changed in which case
            // we will apply a transformation to the image
            if (convertToBinary ||
                rotation != ImageRotation.Rotate0 ||
                brightness != 0 ||
                contrast != 0 ||
                width != 0 ||
                height != 0)
            {
                using (PixImageTransformer transform = new PixImageTransformer())
                {
                    if (convertToBinary)
                    {
                        transform.Threshold = new PixThreshold(ThresholdAlgorithm.Global, ThresholdMode.Default);
                    }
                    if (brightness != 0)
                    {
                        // Maps the range 0 to 100 onto 0 to 255; for example, 50 gives 12750/100 =
                        // 127.
                        transform.Brightness = new BrightnessContrast((byte)(brightness * 255 / 100));
                    }
                    if (contrast != 0)
                    {
                        transform.Contrast = new BrightnessContrast((byte)(contrast * 255 / 100));
                    }
                    Common.SetTransformScale(image, 0, 0, width, height, transform);
                    SetTransformRotation(transform, rotation);

                    // Clone applies all the configured steps to a new image and leaves the source
                    // untouched.
                    retImage = image.Clone(transform);
                }
            }

            return retImage;
        }

        private int GetOffset(int x, int y, int imageWidth, PixelFormat pixelFormat)
        {
            // Returns the byte index of a pixel: the row times the row width argument, plus the
            // bytes into the row. AddStamp passes the stride as that argument. For example, at 24
            // bits per pixel with a stride of 6000, the pixel (10, 2) is at byte 12030. For 1- and
            // 4-bit formats, the caller picks the bit or nibble within the byte.
            int offset = 0;
            switch (pixelFormat)
            {
                case PixelFormat.Format1bppIndexed:
                    offset = y * imageWidth + (x / 8);
                    break;
                case PixelFormat.Format4bppIndexed:
                    offset = y * imageWidth + (x / 2);
                    break;
                case PixelFormat.Format8bppIndexed:
                    offset = y * imageWidth + (x);
                    break;
                case PixelFormat.Format24bppRgb:
                    offset = y * imageWidth + (3 * x);
                    break;
                default:
                    throw new ArgumentException("Unsupported pixel format.");
            }

            return offset;
        }

        private bool IsSupportedPixelFormat(PixelFormat pixelFormat)
        {
            // Lists the four formats that GetOffset and AddStamp can write; AddDemoStamp converts
            // any other format to RGB first.
            switch (pixelFormat)
            {
                case PixelFormat.Format1bppIndexed:
                case PixelFormat.Format4bppIndexed:
                case PixelFormat.Format8bppIndexed:
                case PixelFormat.Format24bppRgb:
                    return true;

                default:
                    return false;
            }
        }

        private unsafe void AddStamp(Bitmap original, Bitmap stamp, int x, int y)
        {
            if (original == null)
            {
                throw new ArgumentNullException("original");
            }

            if (stamp == null)
            {
                throw new ArgumentNullException("stamp");
            }

            BitmapData origBitmapData = null;

            try
            {
                // The bits are locked ReadWrite in the bitmap's own format, so the writes through
                // Scan0 are kept when UnlockBits runs in the finally block.
                origBitmapData = original.LockBits(new Rectangle(0, 0, original.Width, original.Height),
                    ImageLockMode.ReadWrite, original.PixelFormat);

                if (origBitmapData != null)
                {
                    byte* origImg = (byte*)origBitmapData.Scan0;
                    // Every stamp pixel (w, h) is written to the image pixel (x + w, y + h), one
                    // column at a time.
                    for (int w = 0; w < stamp.Width; w++)
                    {
                        for (int h = 0; h < stamp.Height; h++)
                        {
                            int offset = GetOffset(w + x, h + y, origBitmapData.Stride, original.PixelFormat);
                            switch (original.PixelFormat)
                            {
                                case PixelFormat.Format1bppIndexed:
                                    {
                                        // Here darkIsOne is true when palette entry 0 has zero
                                        // red. A white stamp pixel clears the pixel's bit when
                                        // darkIsOne is false and sets it when darkIsOne is true,
                                        // and a non-white pixel does the opposite.
                                        bool darkIsOne = false;
                                        if (original.Palette != null && original.Palette.Entries != null)
                                        {
                                            darkIsOne = (original.Palette.Entries[0].R == 0);
                                        }

                                        // The most significant bit holds the leftmost pixel; for
                                        // example, column 10 gives 0x80 >> 2 = 0x20.
                                        byte mask = (byte)(0x80 >> ((w + x) % 8));
                                        byte origPixels = origImg[offset];
                                        bool whitePixel = SameColor(stamp.GetPixel(w, h), Color.White);

                                        if ((whitePixel && !darkIsOne) || (!whitePixel && darkIsOne))
                                        {
                                            origPixels = (byte)(origPixels & ~mask);
                                        }
                                        else
                                        {
                                            origPixels = (byte)(origPixels | mask);
                                        }

                                        origImg[offset] = origPixels;
                                    }
                                    break;

                                case PixelFormat.Format4bppIndexed:
                                    {
                                        bool darkIsOne = false;
                                        if (original.Palette != null && original.Palette.Entries != null)
                                        {
                                            // In the 4-bit case, darkIsOne is true when palette
                                            // entry 0 has non-zero red, unlike the 1-bit case
                                            // above.
                                            darkIsOne = (original.Palette.Entries[0].R != 0);
                                        }

                                        // Even columns use the high nibble and odd columns the low
                                        // nibble. The whole nibble is set to all ones or all
                                        // zeros.
                                        byte mask = (byte)(((w + x) % 2 == 0) ? 0xF0 : 0x0F);
                                        byte origPixels = origImg[offset];
                                        bool whitePixel = SameColor(stamp.GetPixel(w, h), Color.White);

                                        if ((whitePixel && !darkIsOne) || (!whitePixel && darkIsOne))
                                        {
                                            origPixels = (byte)(origPixels | mask);
                                        }
                                        else
                                        {
                                            origPixels = (byte)(origPixels & ~mask);
                                        }

                                        origImg[offset] = origPixels;
                                    }
                                    break;

                                case PixelFormat.Format8bppIndexed:
                                    {
                                        bool darkIsOne = false;
                                        if (original.Palette != null && original.Palette.Entries != null)
                                        {
                                            darkIsOne = (original.Palette.Entries[0].R != 0);
                                        }

                                        Color stampPixelColor = stamp.GetPixel(w, h);
                                        // The gray level is the plain average of R, G and B; for
                                        // example, pure red gives (255 + 0 + 0) / 3 = 85. It is
                                        // inverted when palette entry 0 has non-zero red.
                                        byte grayscale = (byte)((stampPixelColor.R + stampPixelColor.G + stampPixelColor.B) / 3);
                                        if (darkIsOne)
                                        {
                                            grayscale = (byte)~grayscale;
                                        }
                                        origImg[offset] = grayscale;
                                    }
                                    break;

                                case PixelFormat.Format24bppRgb:
                                    {
                                        Color stampPixelColor = stamp.GetPixel(w, h);
                                        // R, G and B are written to the three bytes at the offset
                                        // in that order.
                                        origImg[offset] = stampPixelColor.R;
                                        *(origImg + offset + 1) = stampPixelColor.G;
                                        *(origImg + offset + 2) = stampPixelColor.B;
                                    }
                                    break;

                                default:
                                    throw new ApplicationException("Unsupported pixel format.");
                            }
                        }
                    }
                }
            }
            finally
            {
                if (origBitmapData != null)
                {
                    original.UnlockBits(origBitmapData);
                }
            }
        }

        private ImageInfo CreateImageInfo(PixImage image, FileType fileType, ImageCompression compression)
        {
            ImageInfo info = new ImageInfo();

            info.ColorFormat = ColorFormatExtensions.ToPixColorFormat(image.ColorFormat);
            info.Height = image.Height;
            info.Width = image.Width;
            // Resolutions are stored as fractions; for example, 300/1 gives 300.0.
            info.XResolution = (double)image.XResolution.Numerator / (double)image.XResolution.Denominator;
            info.YResolution = (double)image.YResolution.Numerator / (double)image.YResolution.Denominator;
            info.Compression = compression;
            info.FileType = fileType;

            return info;
        }

        public ImageInformation GetAnnotations(int imageNumber, string imageId)
        {
            // The number is checked before delegating; imageId is only carried through as
            // ImageUrl.
            if (imageNumber < 0 || imageNumber >= NumberOfProcessedImages)
                throw new ISISWebException(ISISWebErrorCode.FileReadError);

            var imageInfo = new ImageInformation { ImageUrl = imageId };

            return AnnotationManager.GetAnnotations(SessionID, JobID, imageNumber, imageInfo);
        }

        public ImageInformation EditAnnotations(int imageNumber, string imageId, AnnotationSettings settings)
        {
            var imageInfo = new ImageInformation { ImageUrl = imageId };

            // With null settings, nothing is edited and no range check is made; only the ImageUrl
            // is returned.
            if (settings != null)
            {
                if (imageNumber < 0 || imageNumber >= NumberOfProcessedImages)
                    throw new ISISWebException(ISISWebErrorCode.FileReadError);

                imageInfo = AnnotationManager.EditAnnotations(SessionID, JobID, imageNumber, settings, imageInfo);
            }

            return imageInfo;
        }
    }
}
