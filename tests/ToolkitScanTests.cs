/*
 * Drives scanning through the toolkit against virtual scanners whose feeder reads pages from the
 * folder named by the PIXTOOLS_FEEDER environment variable. xUnit builds a new instance for each
 * test. Each test therefore gets a fresh feeder of two TIFF pages with a black quarter, a new
 * session and the simplex scanner loaded. The variable is process-wide, so a test that points it
 * elsewhere leaves it that way until the next constructor sets it again.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebToolkit;
using Renrilio.Torravo.WebToolkit.Imprinter;
using Xunit;

namespace Renrilio.Tests
{
    /// <summary>
    /// Scanning through WebToolkit, as the host calls it, with the virtual scanner's feeder in a folder of its own.
    /// </summary>
    public class ToolkitScanTests
    {
        /// <summary>
        /// The user id string differs from the import fixture's. The settings test below writes
        /// under the same id.
        /// </summary>
        private readonly WebToolkit _toolkit = WebToolkit.CreateInstance(true, "S-1-5-21-2", createNew: true);
        private readonly string _session;

        public ToolkitScanTests()
        {
            string feeder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(feeder);
            for (int page = 1; page <= 2; page++)
                using (var bitmap = new Bitmap(170, 220, PixelFormat.Format24bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.Clear(Color.White);
                        // The black rectangle fills the top-left quarter of the page: 85 by 110 of
                        // 170 by 220.
                        g.FillRectangle(Brushes.Black, 0, 0, 85, 110);
                    }
                    // At 100 dpi the page measures 1.7 by 2.2 inches.
                    bitmap.SetResolution(100, 100);
                    bitmap.Save(Path.Combine(feeder, page + ".tif"), ImageFormat.Tiff);
                }
            Environment.SetEnvironmentVariable("PIXTOOLS_FEEDER", feeder);
            _session = _toolkit.CreateSession("", "tests", true, "en-US", 0, "", WarnOption.NoDisableOption, false).SessionID;
            // Loading is asynchronous and returns a token, which is polled like any other.
            Assert.Equal(TaskStatus.Completed, Wait(_toolkit.LoadScannerByName(_session, "Virtual Simplex Scanner").TokenID).StatusCode);
        }

        private StatusResult Wait(string token)
        {
            StatusResult status = _toolkit.GetStatus(_session, token);
            // Same polling as the import fixture: about ten seconds at most, then the last status
            // is returned.
            for (int i = 0; i < 100 && status.StatusCode == TaskStatus.InProgress; i++, Thread.Sleep(100))
                status = _toolkit.GetStatus(_session, token);
            return status;
        }

        [Fact]
        public void ScanJobScansTheFeederAndGivesItsPagesBinarisedRotatedAndResized()
        {
            Assert.Equal(0, _toolkit.SetTagIntegerValue(_session, 258, 8, 0).Status);
            ScanResult job = _toolkit.CreateScanJob(_session, 0, FileType.Tiff, ImageCompression.AutoDetect);
            ScanResult done = (ScanResult)Wait(job.TokenID);
            Assert.Equal(TaskStatus.Completed, done.StatusCode);
            Assert.Equal(2, done.NumberOfScannedImages);

            // Page 0 is asked for as PNG and turned 90 degrees. The expected result is a 1-bit
            // image of 85 by 110, half of 170 by 220 in each direction.
            ImageStreamAndFileType page = _toolkit.GetImageStream(job.ScanJobID, 0, true, FileType.Png, ImageCompression.AutoDetect,
                ImageRotation.Rotate90, 0, 0, 110, 85);
            using (var bitmap = new Bitmap(page.Stream))
            {
                Assert.Equal(PixelFormat.Format1bppIndexed, bitmap.PixelFormat);
                Assert.Equal(new Size(85, 110), bitmap.Size);
                // The black quarter at the top left of the page is at the top right once turned clockwise.
                Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(80, 5).ToArgb());
                // After a clockwise turn, the top left comes from the white bottom-left of the
                // original page.
                Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(5, 5).ToArgb());
            }
            // Both calls must return status 0. The session is not used again after this.
            Assert.Equal(0, _toolkit.EndScanJob(job.ScanJobID).Status);
            Assert.Equal(0, _toolkit.EndSession(_session).Status);
        }

        [Fact]
        public void TheImprinterScannerTranslatesItsEndorserString()
        {
            Assert.Equal(TaskStatus.Completed, Wait(_toolkit.LoadScannerByName(_session, "Virtual Imprinter Scanner").TokenID).StatusCode);
            // From endorser source 3 the toolkit turns the print side (1012) to 0.
            Assert.Equal(0, _toolkit.GetTag(_session, 1012, 0).Value.IntegerValue);
            // %C3% and %D5% are expected to read back as <C> and <YMD>.
            Assert.Equal(0, _toolkit.SetTagStringValue(_session, 1016, "No %C3% %D5%").Status);
            Assert.Equal("No <C> <YMD>", _toolkit.GetTag(_session, 1016, 0).Value.StringValue);
            // A 41-character string is expected to be refused with InvalidArgument.
            Assert.Equal((int)ISISWebErrorCode.InvalidArgument, _toolkit.SetTagStringValue(_session, 1016, new string('x', 41)).Status);
            // The family whose counter code holds a "#" gets each token translated once.
            Assert.Equal("No %0# %0#", ImprinterConfigFactory.Create("kvs1025c").TranslateEndorserString("No %C3% #"));
        }

        [Fact]
        public void AScannerLoadsOverATruncatedSettingsFile()
        {
            // An unclosed root element leaves the shared settings file unparsable, yet loading a
            // scanner must still complete.
            File.WriteAllText(Common.GetSettingsFile(), "<web_toolkit_settings>");
            Assert.Equal(TaskStatus.Completed, Wait(_toolkit.LoadScannerByName(_session, "Virtual Duplex Scanner").TokenID).StatusCode);
        }

        [Fact]
        public void SettingsSetFromManyThreadsAtOnceAreAllKept()
        {
            string value = Guid.NewGuid().ToString("N");
            // Sixteen writes to different keys under the same application and user run at once.
            // Reading every key back shows that none was lost.
            System.Threading.Tasks.Parallel.For(0, 16, i => Settings.SetApplicationSetting("", "tests", "S-1-5-21-2", "key" + i, value));
            for (int i = 0; i < 16; i++)
                Assert.Equal(value, Settings.TryGetApplicationSetting("", "tests", "S-1-5-21-2", "key" + i));
        }

        [Fact]
        public void AClonedJpegScanJobGivesItsPages()
        {
            Assert.Equal(0, _toolkit.SetTagIntegerValue(_session, 258, 8, 0).Status);
            // Requests JPEG output with JPEG compression. The finished job is then cloned, and
            // index 1 of the clone is asked for.
            ScanResult job = _toolkit.CreateScanJob(_session, 0, FileType.Jpeg, ImageCompression.Jpeg);
            Assert.Equal(TaskStatus.Completed, Wait(job.TokenID).StatusCode);
            string clone = _toolkit.CloneImage(_session, new CloneSettings { JobID = job.ScanJobID }).Target;
            Assert.Equal(0, _toolkit.GetImageID(clone, 1, false, FileType.AutoDetect, ImageCompression.AutoDetect, ImageRotation.Rotate0, 0, 0, 0, 0).Status);
        }

        [Fact]
        public void AWrongSessionIdIsRefused()
        {
            // A well-formed 32-hex-digit id that was never issued answers SessionInvalidError.
            Assert.Equal((int)ISISWebErrorCode.SessionInvalidError, _toolkit.GetScannerList("0123456789abcdef0123456789abcdef").Status);
        }

        [Fact]
        public void AnEmptyFeederEndsTheJobWithOutOfPaper()
        {
            // A folder path that was never created serves as the feeder, so the scan finds no
            // paper.
            Environment.SetEnvironmentVariable("PIXTOOLS_FEEDER", Path.GetTempPath() + Guid.NewGuid());
            StatusResult done = Wait(_toolkit.CreateScanJob(_session, 0, FileType.Tiff, ImageCompression.AutoDetect).TokenID);
            Assert.Equal(TaskStatus.Error, done.StatusCode);
            Assert.Equal((int)ISISWebErrorCode.OutOfPaperError, done.Status);
        }

        [Fact]
        public void AJobAskedForWhileAnotherRunsIsRefused()
        {
            // From the feeder source the job waits for paper until it is stopped.
            Environment.SetEnvironmentVariable("PIXTOOLS_FEEDER", Path.GetTempPath() + Guid.NewGuid());
            // With this source and an empty feeder, the job keeps running instead of failing with
            // out-of-paper as in the previous test.
            Assert.Equal(0, _toolkit.SetTagIntegerValue(_session, 1000, 0, 0).Status);
            ScanResult running = _toolkit.CreateScanJob(_session, 0, FileType.Tiff, ImageCompression.AutoDetect);
            // The first job must still be InProgress right after creation, so the second request
            // meets it.
            Assert.Equal(TaskStatus.InProgress, _toolkit.GetStatus(_session, running.TokenID).StatusCode);
            Assert.Equal((int)ISISWebErrorCode.InvalidWebToolkitState, _toolkit.CreateScanJob(_session, 0, FileType.Tiff, ImageCompression.AutoDetect).Status);
            // StopScanning ends the waiting job, and Wait then sees it leave InProgress.
            _toolkit.StopScanning(running.ScanJobID);
            Assert.NotEqual(TaskStatus.InProgress, Wait(running.TokenID).StatusCode);
        }

        [Fact]
        public void CallsAfterTheSessionEndedAreRefusedAsInvalidSession()
        {
            // Once the session has ended, later calls with the same id answer SessionInvalidError.
            Assert.Equal(0, _toolkit.EndSession(_session).Status);
            Assert.Equal((int)ISISWebErrorCode.SessionInvalidError, _toolkit.GetScannerSettings(_session).Status);
            Assert.Equal((int)ISISWebErrorCode.SessionInvalidError, _toolkit.GetTag(_session, 258, 0).Status);
        }

        [Fact]
        public void ADialogShownInARemoteSessionIsReportedByItsStatus()
        {
            // The final flag is true here, the remote case named in the test.
            string remote = _toolkit.CreateSession("", "tests", true, "en-US", 0, "", WarnOption.NoDisableOption, true).SessionID;
            string token = _toolkit.GetScannerList(remote).TokenID;
            // The private DialogShown handler is invoked directly with a null sender and a zero
            // window handle, as if a dialog had appeared. The pending token's status should then
            // report it.
            typeof(WebToolkit).GetMethod("DialogMonitor_DialogShown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(_toolkit, new object[] { null, new DialogShownEventArgs(new DialogInformation(IntPtr.Zero)) });
            Assert.Equal((int)ISISWebErrorCode.DialogHasBeenShown, _toolkit.GetStatus(remote, token).Status);
        }
    }
}
