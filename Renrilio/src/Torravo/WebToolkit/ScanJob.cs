/*
 * Runs one scanner job on a background thread and saves every captured image, with metadata, into
 * the session's job files. The constructor settles licensing, driver compression and the job's
 * file type, then starts StartScanningThread, which maps scanner and job exceptions to job status.
 * StartScanningMain adjusts driver settings, then takes one page side per loop pass from a
 * PipeProcess until the requested count runs out, the driver signals a wait, the feeder empties
 * after some images, or a stop is requested. Its finally block puts the feeder source and barcode
 * setting back. ProcessPageSide writes each stream image, falling back from SaveImage's per-image
 * format to the job's settings.
 */
using System;
using System.Timers;
using System.Threading;
using System.Diagnostics;
using PixTools;
using PixTools.Dialogs;
using PixTools.PixImaging;
using PixTools.PixScan;
using PixTools.PixCore;
using Renrilio.Torravo.WebCaptureInterfaces;
using PixTools.PixIp;
using System.Collections.Generic;
using System.Globalization;

namespace Renrilio.Torravo.WebToolkit
{
    public class ScanJob : Job
    {
        #region Instance Variables
        /// <summary>
        /// Used both as the image cap for an unlicensed scanner and as the pause in milliseconds
        /// before retrying on the flatbed.
        /// </summary>
        private const int InvalidLicenseScanRestriction = 50;   // see license logic
        private ScanDriver scanDriver = null;
        private int requestedNumberOfPages = 0;
        /// <summary>
        /// Barcode enable value read before detection is forced on; written back to the driver when
        /// the scan ends.
        /// </summary>
        private bool barcodeState = false;
        private bool forceHardwareBarcodeDetection;
        private bool togglePatchEnabled;
        private bool togglePatchEffectEnabled;
        /// <summary>
        /// True when the first front and back streams differ in color format; together with
        /// multiStreamEnabled or an invalid toggle, it makes each image be saved in a format chosen
        /// from its own color format.
        /// </summary>
        private bool duplexInDifferentModes;
        private bool multiStreamEnabled;

        /// <summary>
        /// Color/gray and black-white groups compared by IsInvalidToggle; Lazy builds each list
        /// only on first use.
        /// </summary>
        private Lazy<List<PixTools.ColorFormat>> ColorGray = new Lazy<List<PixTools.ColorFormat>>(() => new List<PixTools.ColorFormat>()
            {
                PixTools.ColorFormat.Rgb,
                PixTools.ColorFormat.Bgr,
                PixTools.ColorFormat.Gray8White0,
                PixTools.ColorFormat.Gray8White1,
                PixTools.ColorFormat.Gray4White0,
                PixTools.ColorFormat.Gray4White1
            }
        );
        private Lazy<List<PixTools.ColorFormat>> BlackNWhite = new Lazy<List<PixTools.ColorFormat>>(() => new List<PixTools.ColorFormat>()
            {
                PixTools.ColorFormat.BlackWhite0,
                PixTools.ColorFormat.BlackWhite1
            }
        );
        #endregion

        #region Constructors
        public ScanJob(string session, int jobNumber, ScanDriver driver, int numberOfPages, FileType fileType,
            ImageCompression imageCompression, CultureInfo cultureInfo, bool forceHardwareBarcodeDetection = true, bool togglePatchEnabled = false)
            : base(session, jobNumber)
        {
            // A license for the application or for this scanner name makes the job valid; without
            // one the scan loop stops at InvalidLicenseScanRestriction images.
            ValidLicense = CCL.Instance.ValidApplicationLicense || CCL.Instance.ValidLicenseForScanner(driver.ScannerName);

            WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, string.Format("ScanJob: session={0}, jobNumber={1}, " +
                                                                                "driver={2}, numberOfPages={3}, fileType={4}, imageCompression={5}, validLicense={6}, cultureInfo={7}",
                                                                                session, jobNumber, driver, numberOfPages, fileType, imageCompression, ValidLicense, cultureInfo));

            scanDriver = driver;
            requestedNumberOfPages = numberOfPages;
            this.forceHardwareBarcodeDetection = forceHardwareBarcodeDetection;
            this.togglePatchEnabled = togglePatchEnabled;

            // PackBits is preferred, then no compression; if neither is offered, the driver's
            // current value is kept.
            if (scanDriver.Compression.Support)
            {
                if (scanDriver.Compression.SupportedValues.Values.Contains((int)PixCompression.PackBits))
                    scanDriver.Compression.Value = PixCompression.PackBits;
                else if
                    (scanDriver.Compression.SupportedValues.Values.Contains((int)PixCompression.None))
                    scanDriver.Compression.Value = PixCompression.None;
            }

            ImageCompression scanCompression = Common.PixCompressionToImageCompression(scanDriver.Compression.Value, ImageCompression.AutoDetect);

            // When the driver compression has no ImageCompression match, one is chosen from the
            // driver color format; an unlisted format throws KeyNotFoundException, which is only
            // logged, leaving AutoDetect.
            if (scanCompression == ImageCompression.AutoDetect)
            {
                try
                {
                    scanCompression = GetIdealCompression(scanDriver.ColorFormat);
                }
                catch (KeyNotFoundException kex)
                {
                    WebToolkitTracer.TraceEvent(TraceEventType.Error, 1, kex.ToString());
                }
            }

            // Resolves the requested file type and compression in place, passing Tiff and the scan
            // compression as defaults, before the worker thread can read them.
            Common.GetFileTypeAndCompression(ref fileType, ref imageCompression, FileType.Tiff, scanCompression);
            JobFileType = fileType;
            JobImageCompression = imageCompression;

            // The thread starts last, after every field it reads has been set.
            JobThread = Common.CreateThread(cultureInfo, StartScanningThread);
            JobThread.Start();
        }

        /// <summary>
        /// Builds a job with no driver and no thread; used by Clone.
        /// </summary>
        public ScanJob(string session, int jobNumber)
            : base(session, jobNumber) { }
        #endregion

        #region Public Methods
        public override IJob Clone(int jobNumber)
        {
            // The copy carries the file type, compression and pages, runs no scan, and is marked
            // Completed at once.
            ScanJob newJob = new ScanJob(SessionID, jobNumber) { JobFileType = JobFileType, JobImageCompression = JobImageCompression };
            ClonePages(newJob);
            newJob.Status = TaskStatus.Completed;
            return newJob;
        }
        #endregion

        #region Private Methods
        private void StartScanningThread(object unused)
        {
            Thread.CurrentThread.Name = "Scanning";
            try
            {
                // Feed errors from the driver become matching ISISWebException codes. Those
                // catches must stay ahead of the general Exception catch, which is the only one
                // that logs the full exception.
                StartScanningMain();
            }
            catch (PixDoubleFeedException)
            {
                SetJobStatus(new ISISWebException(ISISWebErrorCode.DoubleFeedError));
            }
            catch (PixPaperJamException)
            {
                SetJobStatus(new ISISWebException(ISISWebErrorCode.PaperJamError));
            }
            catch (PixFeederEmptyException)
            {
                SetJobStatus(new ISISWebException(ISISWebErrorCode.OutOfPaperError));
            }
            catch (ISISWebException ex)
            {
                SetJobStatus(ex);
            }
            catch (Exception ex)
            {
                SetJobStatus(ex);
                WebToolkitTracer.TraceEvent(TraceEventType.Error, 1, string.Format("{0}", ex.ToString()));
            }
            finally
            {
                // Any exit that left the status InProgress ends as Error, and JobThread is cleared
                // once the thread is done.
                if (Status == TaskStatus.InProgress)
                    Status = TaskStatus.Error;
                JobThread = null;
            }
        }

        private void StartScanningMain()
        {
            // The parent window handle is set only when the driver has the tag; a null argument is
            // logged and the scan goes on.
            if (scanDriver.TagExists(TagId.ISIS_DTID_DHF_PARENTWINDOW))
            {
                try
                {
                    scanDriver.SetTag(new TagInt(TagId.ISIS_DTID_DHF_PARENTWINDOW, Common.GetTopMostWindow().Handle.ToInt32()));
                }
                catch (ArgumentNullException ex)
                {
                    WebToolkitTracer.TraceEvent(TraceEventType.Error, 1, ex.ToString());
                }
            }

            Status = TaskStatus.InProgress;

            // A feeder source is swapped for single-sided for the run and put back in the finally
            // block; the flag also allows the flatbed retry when the feeder is empty.
            bool useScannerFeeder = scanDriver.ScanSource.Value == PixScanType.Feeder;

            if (useScannerFeeder == true)
            {
                scanDriver.ScanSource.Value = PixScanType.SingleSided;
            }
            WebToolkitTracer.TraceEvent(TraceEventType.Information, 1,
                            string.Format("'ForcedHardwareBarcodeDetection' is {0}", forceHardwareBarcodeDetection));
            // The previous enable value is recorded before forcing detection, so the finally block
            // can write it back.
            if (scanDriver.BarcodeDetection.Barcodes.Support && forceHardwareBarcodeDetection == true)
            {
                barcodeState = scanDriver.BarcodeDetection.Barcodes.Enable;
                scanDriver.BarcodeDetection.Barcodes.Enable = true; // force barcode detection
                WebToolkitTracer.TraceEvent(TraceEventType.Information, 1,
                                "BarcodeDetection is enabled for scan driver");
            }

            // scanImageQty is the expected image count, sheets times active streams, and is sent
            // to the page-count tag; requestedNumberOfPages instead counts pipe runs.
            int scanImageQty = requestedNumberOfPages;

            // Without multistream each side yields one image; otherwise the front stream's active
            // count is used. multiStreamEnabled records whether either side has more than one
            // active stream.
            int streamsPerSheet = 1;
            if(scanDriver.IsSupportMultistream())
            {
                streamsPerSheet = scanDriver.FrontStream.ActiveCount;
                var fs = scanDriver.FrontStream;
                var bs = scanDriver.BackStream;
                multiStreamEnabled = ((fs != null && fs.ActiveCount > 1) || (bs != null && bs.ActiveCount > 1)) ? true : false;
            }
            bool isPageSideCalculated = false;
            PixPageSide pageSide = PixPageSide.Front;
            // pageNumber starts at -1 and grows by sheetNumberIncrement per side, and pageNumber /
            // 2 is the sheet: simplex gives 1, 3, 5 for sheets 0, 1, 2; duplex gives 0, 1, 2, 3
            // for sheets 0, 0, 1, 1.
            int pageNumber = -1;

            int sheetNumberIncrement = 2;

            if (scanDriver.ScanSource.Value == PixScanType.Duplex ||
                scanDriver.ScanSource.Value == PixScanType.DualSided || scanDriver.ScanSource.Value == PixScanType.SkipBackSide)
            {
                if (scanDriver.BlankPageDeletion.Support)
                {
                    // With blank page deletion on and no blank patch tag, the side is not read
                    // from the driver. It is flipped before each use, starting from Front, or from
                    // Back for SkipBackSide.
                    isPageSideCalculated = (scanDriver.BlankPageDeletion.Value == BlankPageDeletionMode.On &&
                        scanDriver.TagExists(TagId.ISIS_DTID_DHF_PATCHBLANKIMAGE) == false);

                    if (scanDriver.ScanSource.Value == PixScanType.SkipBackSide)
                    {
                        pageSide = PixPageSide.Back;
                    }
                }
                // Each duplex sheet takes two pipe runs, so the count is doubled and pageNumber
                // steps by one. Example: 5 sheets with one active stream per side give 10 runs and
                // scanImageQty 5 × 2 = 10.
                sheetNumberIncrement = 1;

                requestedNumberOfPages *= 2; // (Duplex) two images each page.
                streamsPerSheet += scanDriver.BackStream.ActiveCount;

                //detect are front and back image have the same settings
                var frontColorFormat = scanDriver.FrontStream[0].ColorFormat;
                var backColorFormat = scanDriver.BackStream[0].ColorFormat;

                if (frontColorFormat != backColorFormat)
                {
                    duplexInDifferentModes = true;
                }
            }

            scanImageQty *= streamsPerSheet;

            bool continuousMode = false;
            // A request of zero pages scans until the driver waits, the feeder empties or a stop
            // is requested.
            if (requestedNumberOfPages == 0)
            {
                continuousMode = true;
            }

            scanDriver.ScanAhead.Value = PixScanAhead.Multiple;  // for DUV - overrides scan ahead setting.
            
            try
            {
                // The expected image count is written to the page-count tag when it exists; a
                // driver that rejects the tag is ignored.
                if (scanDriver.TagExists(TagId.ISIS_DTID_DHF_PAGESCANNED))
                {
                    ITag tag = scanDriver.GetTag(TagId.ISIS_DTID_DHF_PAGESCANNED);
                    if (tag != null)
                    {
                        tag.Values[0] = scanImageQty;
                        scanDriver.SetTag(tag);
                    }
                }
            }
            catch (PixNotSupportedTagException)
            {

            }

            //
            //  Check for patch code toggling
            //
            if (togglePatchEnabled && scanDriver != null)
            {
                //check if page count enabled
                if (scanDriver.TagExists(TagId.ISIS_DTID_DHF_ENABLEPGCNT))
                {
                    // togglePatchEffectEnabled ends true for an enabled page count whose
                    // blank-image tag is 0 or 1, or for a flags value of exactly 1, and false
                    // otherwise. When true, every saved image is checked with IsInvalidToggle.
                    ITag patchCountEnabled = scanDriver.GetTag(TagId.ISIS_DTID_DHF_ENABLEPGCNT);
                    if (patchCountEnabled != null)
                    {
                        int tagValue = (int)patchCountEnabled.Value;

                        //patch code is enabled if page count is enabled
                        if (tagValue > 0)
                        {
                            //if page count is enabled, 
                            //get tag value to see if page count is waiting for blank page or patch effect
                            if (scanDriver.TagExists(TagId.ISIS_DTID_DHF_SCANBLANKIMAGE))
                            {
                                ITag patchEffectEnabled = scanDriver.GetTag(TagId.ISIS_DTID_DHF_SCANBLANKIMAGE);
                                if (patchEffectEnabled != null)
                                {
                                    int patchEffectValue = (int)patchEffectEnabled.Value;

                                    //set flag is it's a patch effect waiting
                                    togglePatchEffectEnabled = (patchEffectValue == 0 || patchEffectValue == 1) ? true : false;
                                }
                            }
                        }
                    }
                }
                //the old condition is true for Xograph, but not for Bravo
                //therefore is other condition added
                else if (scanDriver.TagExists(TagId.ISIS_DTID_DHF_DPFLAGS))
                {
                    ITag patchCodeEnabled = scanDriver.GetTag(TagId.ISIS_DTID_DHF_DPFLAGS);
                    if (patchCodeEnabled != null)
                    {
                        int toggle = (int)patchCodeEnabled.Value;
                        //check if patch code is enabled, toggle = 1
                        togglePatchEffectEnabled = (toggle == 1) ? true : false;
                    }
                }
            }

            // The image driver and pipe are disposed after the inner finally block has closed the
            // pipe and restored the driver.
            using (ToPixImageDriver imageDriver = new ToPixImageDriver())
            using (PipeProcess pipe = new PipeProcess(scanDriver, imageDriver))
            {
                try
                {
                    // Whether the previous side stored an image; used to spot a duplex sheet with
                    // both sides empty.
                    bool previousPageProcessed = true;
                    while (((requestedNumberOfPages > 0) || continuousMode))
                    {
                        try
                        {
                            // Each Run yields one page side; it is disposed at the end of the
                            // pass, after its images are saved.
                            using (PageSide pageSideImages = pipe.Run(new ProcessConfig() { SkipBlankSide = false }))
                            {
                                --requestedNumberOfPages;
                                pageNumber += sheetNumberIncrement;

                                if (isPageSideCalculated)
                                {
                                    pageSide = pageSide == PixPageSide.Front ? PixPageSide.Back : PixPageSide.Front;
                                }
                                else
                                {
                                    pageSide = (PixPageSide)pageSideImages.SideID;
                                }
                                WebToolkitTracer.TraceEvent(TraceEventType.Information, 1,
                                                            string.Format("requestedNumberOfPages={0} pageNumber={1} pageSideID={2} isPageSideCalculated={3}",
                                                            requestedNumberOfPages, pageNumber, pageSide, isPageSideCalculated));

                                bool imageProcessed = ProcessPageSide(pageSideImages, pageSide, (pageNumber / 2));
                                if (imageProcessed == false)
                                {
                                    // A side with no saved image does not use up a sheet number.
                                    // In simplex, pageNumber steps back 2 at once. In duplex it
                                    // steps back only when the previous side was empty too and
                                    // this is the odd, second side. Example: empty duplex sides at
                                    // 2 and 3 take pageNumber back to 1, so the next side is 2
                                    // again, sheet 1.
                                    if (sheetNumberIncrement == 2 || (sheetNumberIncrement == 1 && previousPageProcessed == false && pageNumber % 2 != 0))
                                    {
                                        pageNumber -= 2;
                                        imageProcessed = true;
                                    }
                                }
                                previousPageProcessed = imageProcessed;
                                // A Wait source ends the loop, even in continuous mode.
                                if (pageSideImages.SideSource == SideSource.Wait)
                                {
                                    break;
                                }
                            }
                        }
                        catch (PixFeederEmptyException)
                        {
                            // Running out of paper after images were saved ends the scan normally.
                            // With none saved it is rethrown unless the source was the feeder; in
                            // that case the next pass tries the flatbed after a 50 ms pause,
                            // without using up a page.
                            if (NumberOfProcessedImages > 0)
                                break;
                            else if (useScannerFeeder == false)
                                throw;

                            scanDriver.ScanSource.Value = PixScanType.Flatbed;
                            Thread.Sleep(InvalidLicenseScanRestriction);
                        }

                        // see license logic
                        if ((ValidLicense == false) && (NumberOfProcessedImages == InvalidLicenseScanRestriction))
                        {
                            // Throws only when exactly 50 images are saved and more are still
                            // expected; an unlicensed simplex job of 50 single-stream pages ends
                            // with requestedNumberOfPages 0 and no error.
                            bool flagProcessedPageExists = (continuousMode || (requestedNumberOfPages > 0));
                            if (flagProcessedPageExists == true)
                                throw new ISISWebException(ISISWebErrorCode.InvalidLicenseScanRestriction);
                        }

                        if (StopStatus)
                        {
                            // With pause support and some images saved, scan ahead is turned off
                            // and the loop keeps running; otherwise it throws at once. Either way,
                            // the finally block throws ScanCancelError while StopStatus holds.
                            if (scanDriver.ScanAhead.SupportPause && NumberOfProcessedImages > 0)
                            {
                                scanDriver.ScanAhead.Enable = false;
                            }
                            else
                            {
                                throw new ISISWebException(ISISWebErrorCode.ScanCancelError);
                            }
                        }
                    }
                    // May still be replaced: a cancel thrown from the finally block reaches
                    // SetJobStatus in StartScanningThread.
                    Status = TaskStatus.Completed;
                }
                finally
                {
                    // Runs on every exit: scan ahead is stopped and cleared and the pipe closed
                    // before the source and barcode setting are written back. A cancel thrown here
                    // replaces any exception already propagating, so a stopped job reports
                    // ScanCancelError.
                    scanDriver.ScanAhead.Enable = false;
                    scanDriver.ScanAhead.Clear();
                    pipe.ClosePipe();

                    if (useScannerFeeder == true)
                    {
                        scanDriver.ScanSource.Value = PixScanType.Feeder;
                    }

                    if (scanDriver.BarcodeDetection.Barcodes.Support)
                        scanDriver.BarcodeDetection.Barcodes.Enable = barcodeState;

                    if (StopStatus)
                        throw new ISISWebException(ISISWebErrorCode.ScanCancelError);
                }
            }
        }

        private ImageCompression GetIdealCompression(PixTools.ColorFormat mode)
        {
            // Built anew on each call; the first two entries map to G3 and the other four to Lzw.
            // Any other format throws KeyNotFoundException, which both callers catch and log.
            Dictionary<PixTools.ColorFormat, ImageCompression> dic = new Dictionary<PixTools.ColorFormat, ImageCompression>()
            {
                { new PixTools.ColorFormat(1, 1, PixTools.PixPhotometric.Undefined), ImageCompression.G3 },
                { new PixTools.ColorFormat(1, 1, PixTools.PixPhotometric.BlackIsZero), ImageCompression.G3 },
                { new PixTools.ColorFormat(1, 8, PixTools.PixPhotometric.Undefined), ImageCompression.Lzw },
                { new PixTools.ColorFormat(1, 8, PixTools.PixPhotometric.BlackIsZero), ImageCompression.Lzw },
                { new PixTools.ColorFormat(3, 8, PixTools.PixPhotometric.RGB), ImageCompression.Lzw},
                { new PixTools.ColorFormat(3, 8, PixTools.PixPhotometric.YCbCrLuma), ImageCompression.Lzw}
            };
            return dic[mode];
        }

        private PixTools.ColorFormat GetImageSaveFormat(PixTools.ColorFormat mode)
        {
            // Formats not in the table, such as Gray4White0, fall back to BlackWhite0; Gray8White0
            // is saved as Gray8White1 and Bgr as Rgb.
            PixTools.ColorFormat closestMatchedMode = PixTools.ColorFormat.BlackWhite0;
            Dictionary<PixTools.ColorFormat, PixTools.ColorFormat> dic = new Dictionary<PixTools.ColorFormat, PixTools.ColorFormat>()
            {
                { PixTools.ColorFormat.BlackWhite0, PixTools.ColorFormat.BlackWhite0 },
                { PixTools.ColorFormat.BlackWhite1, PixTools.ColorFormat.BlackWhite1 },
                { PixTools.ColorFormat.Gray8White0, PixTools.ColorFormat.Gray8White1 },
                { PixTools.ColorFormat.Gray8White1, PixTools.ColorFormat.Gray8White1 },
                { PixTools.ColorFormat.Rgb, PixTools.ColorFormat.Rgb },
                { PixTools.ColorFormat.Bgr, PixTools.ColorFormat.Rgb }
            };
            if (dic.ContainsKey(mode))
            {
                closestMatchedMode = dic[mode];
            }
            return closestMatchedMode;
        }

        /// <summary>
        /// True when the driver and image formats are in opposite groups, color or gray against
        /// black-white; a format in neither list never counts as a toggle.
        /// </summary>
        private bool IsInvalidToggle(PixTools.ColorFormat driverFormat, PixTools.ColorFormat imageFormat)
        {
            bool invalidToggle = false;
            if (ColorGray.Value.Contains(driverFormat) && BlackNWhite.Value.Contains(imageFormat) ||
                BlackNWhite.Value.Contains(driverFormat) && ColorGray.Value.Contains(imageFormat))
            {
                invalidToggle = true;
            }
            return invalidToggle;
        }

        // return true if page processed fine. 
        private bool ProcessPageSide(PageSide pageSide, PixPageSide pageSideID, int sheetNumber)
        {
            // Becomes true once any stream image is initialized and saved; uninitialized images
            // are skipped but still disposed.
            bool result = false;
            foreach (PixImage image in pageSide.Streams)
            {
                WebToolkitTracer.TraceEvent(TraceEventType.Information, 1,
                        string.Format("pageSide.Streams.Count={0} image.State={1} image.Features.PageDeleted={2} this.NumberOfProcessedImages={3};",
                                        pageSide.Streams.Count, image.State, image.Features.PageDeleted, NumberOfProcessedImages));
                if (image.Initialized)
                {
                    WebToolkitTracer.TraceEvent(TraceEventType.Information, 1,
                        string.Format("SideID {0} scanDriver.ColorFormat= {1} image.ColorFormat= {2}",
                                        pageSide.SideID, scanDriver.ColorFormat, image.ColorFormat));
                    if (image.Features.PageDeleted)
                    {
                        WebToolkitTracer.TraceEvent(TraceEventType.Information, 1,
                                                    string.Format("Current image is not blank; tag \"ImageDeleted\" was sent for previous image."));
                    }
                    result = true;

                    // File name and metadata use the current NumberOfProcessedImages, which is
                    // incremented only after both are written, so index n names the nth saved
                    // image.
                    String saveurl = Common.GetInternalFilename(SessionID, JobID, NumberOfProcessedImages, false, Common.GetExtension(JobFileType), "");

                    bool invalidToggle = false;
                    if (togglePatchEffectEnabled == true)
                    {
                        invalidToggle = IsInvalidToggle(scanDriver.ColorFormat, image.ColorFormat);
                    }

                    bool success = false;
                    // A per-image format is tried only for differing front/back formats,
                    // multistream or an invalid toggle. Otherwise, or if that save fails, the
                    // job's file type and compression are used with ColorFormat.Empty.
                    if ((duplexInDifferentModes || multiStreamEnabled) || invalidToggle)
                    {
                        success = SaveImage(image, saveurl);
                    }

                    if (success == false)
                    {
                        PixImageStorage.Save(image, (PixFileType)JobFileType, saveurl, new PixCompressionSettings(PixTools.ColorFormat.Empty, (PixCompression)JobImageCompression),
                                                OpenFileMode.New, new ObfuscateIO(SessionID)).Dispose();
                    }

                    // The side is stored on the image before the metadata is built from it.
                    image.Features.PageSide = (PixTools.PixScan.PixPageSide)pageSideID;

                    MetaData md = MetaDataHelper.CreateImageMetaData(image, pageSide.EndorserInformationList);
                    md.SheetNumber = sheetNumber;
                    // Read from the image feature named StreamID and cast to int.
                    md.StreamID = (int) image.Features["StreamID"];

                    SaveMetaData(NumberOfProcessedImages, md);
                    ++NumberOfProcessedImages;

                    WebToolkitTracer.TraceEvent(TraceEventType.Information, 1,
                            string.Format("metadata.SheetNumber={0} metadata.StreamID={1} this.NumberOfProcessedImages={2} metadata.PageSide={3}",
                                            md.SheetNumber, md.StreamID, NumberOfProcessedImages, md.PageSide));

                }
                // Each image is disposed after its pass, whether or not it was saved.
                image.Dispose();
            }
            return result;
        }

        private bool SaveImage(PixImage image, string saveurl)
        {
            bool success = false;
            // An unlisted image format leaves AutoDetect, which is passed on through
            // ImageCompressionToPixCompression.
            ImageCompression imageCompression = ImageCompression.AutoDetect;
            try
            {
                imageCompression = GetIdealCompression(image.ColorFormat);
            }
            catch(KeyNotFoundException kex)
            {
                WebToolkitTracer.TraceEvent(TraceEventType.Error, 1, kex.ToString());
            }

            PixCompression pixCompression = Common.ImageCompressionToPixCompression(imageCompression);
            PixTools.ColorFormat colorFormat = GetImageSaveFormat(image.ColorFormat);

            try
            {
                // A PixException is logged and reported as false, so ProcessPageSide saves again
                // with the job's settings; other exceptions propagate.
                PixImageStorage.Save(image, (PixFileType)JobFileType, saveurl, new PixCompressionSettings(colorFormat, pixCompression),
                                                                                    OpenFileMode.New, new ObfuscateIO(SessionID)).Dispose();
                success = true;
            }
            catch (PixException pex)
            {
                WebToolkitTracer.TraceEvent(TraceEventType.Error, 1,
                        string.Format("Save image failed= {0} scanDriver.ColorFormat= {1} image.ColorFormat= {2}",
                        pex.ToString(), scanDriver.ColorFormat, image.ColorFormat));
            }
            return success;
        }
        #endregion
    }
}
