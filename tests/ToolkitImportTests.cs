/*
 * Exercises importing files into a toolkit session and working on the imported pages. A fixture
 * builds a two-page white TIFF with a box annotation stored on its first page and encodes the file
 * as a data URL. It then opens a session and imports the file once. xUnit shares that one fixture
 * across every test of the class, so all tests work on the same session and job, and some add jobs
 * or rewrite annotations. Asynchronous calls return a token that Wait polls until it leaves
 * InProgress.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using PixTools;
using PixTools.Annotation;
using PixTools.PixImaging;
using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebToolkit;
using Xunit;

namespace Renrilio.Tests
{
    /// <summary>
    /// A toolkit session that has imported a two-page TIFF whose first page holds a stored box annotation.
    /// </summary>
    public class ImportedTiff
    {
        /// <summary>
        /// Created once with the fixture, so every test of the class calls the same toolkit
        /// instance.
        /// </summary>
        public readonly WebToolkit Toolkit = WebToolkit.CreateInstance(true, "S-1-5-21-1", createNew: true);
        public readonly string Session, Job, FileData;

        public ImportedTiff()
        {
            string path = Path.GetTempFileName();
            // Both pages go to the same path. Multi mode with page index 0 and then 1 adds the
            // second page, giving a two-page TIFF.
            for (int page = 0; page < 2; page++)
                using (var bitmap = new Bitmap(200, 100))
                using (var image = new PixImage())
                {
                    // A new Bitmap starts transparent black, so it is cleared to white. The
                    // burn-in test needs a white page to see the dark box edge.
                    using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
                    bitmap.SetResolution(96, 96);
                    image.Import(bitmap);
                    PixImageStorage.Save(image, PixFileType.Tiff, path, page, new PixCompressionSettings(PixTools.ColorFormat.Rgb, PixCompression.NoCompression),
                                         OpenFileMode.Multi, null).Dispose();
                }
            // The reference size and dpi match the bitmap, so the box bounds are in page pixels:
            // from (10,10) to (60,40).
            var document = new AnnotationDocument { ReferencedDpi = new PointF(96, 96), ReferencedImageSize = new Size(200, 100) };
            document.Items.Add(new BoxAnnotation { Bounds = new RectangleF(10, 10, 50, 30) });
            PixImageAnnotationStorage.Save(document, path, 0, null);
            // The prefix "data:image/tiff;base64," is 23 characters long, which is why a test
            // strips Substring(23) to compare the stored bytes.
            FileData = "data:image/tiff;base64," + Convert.ToBase64String(File.ReadAllBytes(path));
            File.Delete(path);

            // The session id must be set before Import, which reads it.
            Session = Toolkit.CreateSession("", "tests", true, "en-US", 0, "", WarnOption.NoDisableOption, false).SessionID;
            Job = Import(FileData).ScanJobID;
        }

        public ScanResult Import(string fileData)
        {
            // CreateImportJob returns at once. Wait polls the job id, and the final status is a
            // ScanResult.
            ScanResult job = Toolkit.CreateImportJob(Session, new ImportData { FileData = fileData, PageSplitting = true });
            return (ScanResult)Wait(job.ScanJobID);
        }

        public StatusResult Wait(string token)
        {
            StatusResult status = Toolkit.GetStatus(Session, token);
            // The first poll runs at once, followed by up to 100 more, each followed by a 100 ms
            // sleep, so about ten seconds in all. The last status is returned even if it is still
            // InProgress, and callers assert on it.
            for (int i = 0; i < 100 && status.StatusCode == TaskStatus.InProgress; i++, Thread.Sleep(100))
                status = Toolkit.GetStatus(Session, token);
            return status;
        }
    }

    public class ToolkitImportTests : IClassFixture<ImportedTiff>
    {
        readonly ImportedTiff tiff;
        WebToolkit Toolkit => tiff.Toolkit;

        public ToolkitImportTests(ImportedTiff tiff)
        {
            this.tiff = tiff;
        }

        static Bitmap Picture(ImageStreamAndFileType stream)
        {
            // Decoding the returned stream into a Bitmap checks that the toolkit produced a
            // readable image.
            return new Bitmap(stream.Stream);
        }

        [Fact]
        public void AnImportedTiffKeepsItsPagesFileAndStoredAnnotation()
        {
            var status = (ScanResult)tiff.Wait(tiff.Job);
            Assert.Equal(TaskStatus.Completed, status.StatusCode);
            Assert.Equal(2, status.NumberOfScannedImages);
            Assert.Equal("image/tiff", Toolkit.GetImportedFileContentType(tiff.Session, tiff.Job));
            // The stored bytes must match the imported base64 payload exactly, so the file comes
            // back unchanged.
            Assert.Equal(tiff.FileData.Substring(23), Convert.ToBase64String(((MemoryStream)Toolkit.GetImportedFileStream(tiff.Session, tiff.Job).Stream).ToArray()));

            // Page "0" is the first page, where the fixture stored its one box.
            AnnotationsResult annotations = Toolkit.GetAnnotations(tiff.Session, tiff.Job, "0");
            Assert.Equal("Box", annotations.Annotations.Single().Type);
        }

        [Fact]
        public void TheAnnotationsFilterBurnsTheStoredAnnotationIntoThePage()
        {
            // By default the annotations filter has mode "0". The test then asks for mode "1" and
            // expects that value echoed back.
            Assert.Equal("0", Toolkit.GetFiltersConfiguration(tiff.Session).FilterSettings.Filters.Single(f => f.Name == "annotations").Properties.Single(p => p.Name == "mode").Value);

            var mode = new FilterProperty { Name = "mode", Value = "1" };
            FiltersResult page = Toolkit.ProcessPage(tiff.Session, tiff.Job, "0",
                new FilterSettings { Filters = new[] { new Filter { Name = "annotations", Properties = new[] { mode } } } });
            Assert.Equal(0, page.Status);
            Assert.Equal("1", page.FilterResults.Single().Results.Single(p => p.Name == "mode").Value);
            // The points (10,20) and (10,36) both lie on the box's left edge at x=10, between its
            // top at y=10 and its bottom at y=40.
            using (Bitmap burned = Picture(Toolkit.GetImageStreamByID(tiff.Session, page.ImageID, FileType.AutoDetect, ImageCompression.AutoDetect, 0, 0, null)))
                // The demo stamp lands at random and may hide one point of the box's left edge, never two so far apart.
                Assert.True(burned.GetPixel(10, 20).GetBrightness() < 0.5 || burned.GetPixel(10, 36).GetBrightness() < 0.5);

            FiltersResult unknown = Toolkit.ProcessPage(tiff.Session, tiff.Job, "0",
                new FilterSettings { Filters = new[] { new Filter { Name = "sharpen" } } });
            // An unknown filter name is expected to come back as InvalidArgument in the status,
            // with no exception.
            Assert.Equal((int)ISISWebErrorCode.InvalidArgument, unknown.Status);
        }

        [Fact]
        public void ClonedPagesMakeOneMultipageFile()
        {
            // ProcessPage with null settings gives an image id for page "0" of the original job.
            string first = Toolkit.ProcessPage(tiff.Session, tiff.Job, "0", null).ImageID;
            // Target names the cloned job. The clone is asynchronous, so it is waited on before
            // its page "1" is used.
            string clone = Toolkit.CloneImage(tiff.Session, new CloneSettings { JobID = tiff.Job }).Target;
            Assert.Equal(TaskStatus.Completed, tiff.Wait(clone).StatusCode);
            string second = Toolkit.ProcessPage(tiff.Session, clone, "1", null).ImageID;

            // The two ids come from two jobs, page one of the original and page two of the clone.
            // They should combine into one two-frame TIFF.
            MultipageIDResult multipage = Toolkit.GetMultipageID(tiff.Session, new[] { first, second }, FileType.Tiff);
            var done = (MultipageIDResult)tiff.Wait(multipage.TokenID);
            Assert.Equal(TaskStatus.Completed, done.StatusCode);
            Assert.Equal(2, done.NumberOfPages);
            using (Bitmap file = Picture(Toolkit.GetImageStreamByID(tiff.Session, done.ImageID, FileType.AutoDetect, ImageCompression.AutoDetect, 0, 0, null)))
                Assert.Equal(2, file.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page));
        }

        [Fact]
        public void EditedAnnotationsAreStoredAndUnknownTypesRefused()
        {
            // "#FF0000%50" reads as red at 50 percent opacity. It is expected back as 7fff0000:
            // alpha 0x7f, which is 127 of 255, followed by ff0000.
            var box = new AnnotationItemSettings { Type = "Box", X = 5, Y = 5, Width = 20, Height = 20, BackColor = "#FF0000%50" };
            // Single() is expected to hold even after other tests wrote to page "1", so an edit
            // replaces the page's annotation list.
            AnnotationsResult edited = Toolkit.EditAnnotations(tiff.Session, tiff.Job, "1", new AnnotationSettings { Annotations = new[] { box } });
            Assert.Equal(0, edited.Status);
            Assert.Equal("Box", Toolkit.GetAnnotations(tiff.Session, tiff.Job, "1").Annotations.Single().Type);
            Assert.Equal("7fff0000", Toolkit.GetAnnotations(tiff.Session, tiff.Job, "1").Annotations.Single().BackColor);

            box.Type = "Cloud";
            // An unknown type is named in the status message, and the page keeps its earlier
            // annotation.
            Assert.Contains("Cloud", Toolkit.EditAnnotations(tiff.Session, tiff.Job, "1", new AnnotationSettings { Annotations = new[] { box } }).StatusMessage);
            Assert.Equal("Box", Toolkit.GetAnnotations(tiff.Session, tiff.Job, "1").Annotations.Single().Type);
        }

        [Fact]
        public void AnImageAnnotationNeedsNoDropoutColourAndSamplesAnOpaqueOneFromA24BitImage()
        {
            // A 24-bit PNG of two pixels: red, then blue 0x10.
            var png = new ImageAnnotationSettings { Orientation = 1, ImageBase64 = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAIAAAB7QOjdAAAADUlEQVR4nGP4zwAEAgAGEQEQ46Ls5QAAAABJRU5ErkJggg==" };
            var stamp = new AnnotationItemSettings { Type = "Image", Width = 2, Height = 1, Image = png };
            // Without a DropoutColor, the image annotation is accepted.
            Assert.Equal(0, Toolkit.EditAnnotations(tiff.Session, tiff.Job, "1", new AnnotationSettings { Annotations = new[] { stamp } }).Status);

            // With "automatic" the colour is sampled from the image. The stored ffff0000 is the
            // red first pixel, made fully opaque.
            png.DropoutColor = "automatic";
            Assert.Equal(0, Toolkit.EditAnnotations(tiff.Session, tiff.Job, "1", new AnnotationSettings { Annotations = new[] { stamp } }).Status);
            Assert.Equal("ffff0000", Toolkit.GetAnnotations(tiff.Session, tiff.Job, "1").Annotations.Single().Image.DropoutColor);
        }

        [Fact]
        public void BadBase64FailsTheImportJob()
        {
            // Characters outside base64 are expected to end the job with an Error status rather
            // than making CreateImportJob throw.
            Assert.Equal(TaskStatus.Error, tiff.Import("data:image/tiff;base64,@@not*base64").StatusCode);
        }

        [Fact]
        public void AnImageOfAnotherJobIsRefused()
        {
            string first = Toolkit.ProcessPage(tiff.Session, tiff.Job, "0", null).ImageID;
            // A second import of the same file makes a separate job. An image id from the first
            // job, given with this job's id, reads as a file read error.
            string other = tiff.Import(tiff.FileData).ScanJobID;
            Assert.Equal((int)ISISWebErrorCode.FileReadError, Toolkit.ProcessPage(tiff.Session, other, first, null).Status);
        }

        [Fact]
        public void APdfKeepsItsRenderingWhileAnotherFileImports()
        {
            string path = Path.GetTempFileName();
            using (var bitmap = new Bitmap(200, 100))
            using (var image = new PixImage())
            {
                bitmap.SetResolution(96, 96);
                image.Import(bitmap);
                // A single-page PDF of a 200 by 100 bitmap at 96 dpi.
                PixImageStorage.Save(image, PixFileType.Pdf, path, new PixCompressionSettings(PixTools.ColorFormat.Rgb, PixCompression.Deflate), OpenFileMode.None, null).Dispose();
            }
            var pdf = new ImportData { FileData = "data:application/pdf;base64," + Convert.ToBase64String(File.ReadAllBytes(path)), PageSplitting = true,
                                       PDF = new PDFImportSettings { Rendering = "Enforce", Resolution = 48 } };
            File.Delete(path);
            string job = Toolkit.CreateImportJob(tiff.Session, pdf).ScanJobID;
            // Another import runs while the PDF job is pending, and it must not change the PDF's
            // rendering.
            tiff.Import(tiff.FileData);
            Assert.Equal(TaskStatus.Completed, tiff.Wait(job).StatusCode);
            Assert.Equal(100, Toolkit.ProcessPage(tiff.Session, job, "0", null).ImageInfo.Width);
        }

        [Fact]
        public void AnUnknownImageIdIsRefused()
        {
            // An image id the session never issued is expected to return InvalidArgument.
            Assert.Equal((int)ISISWebErrorCode.InvalidArgument, Toolkit.GetImageDataString(tiff.Session, "no-such-image", 0, 10, DataEncoding.Base64).Status);
        }
    }
}
