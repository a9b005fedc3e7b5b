// Stand-in for the scanner pipeline: a virtual scanner (ScanDriver.cs) feeds one image file per page side.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using PixTools.PixCore;

namespace PixTools
{
    /// <summary>A barcode read by scanner hardware; the virtual scanners have none.</summary>
    public class Barcode
    {
        public PixOrientation Orientation { get; internal set; }
        public int PosX { get; internal set; }
        public int PosY { get; internal set; }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public string Text { get; internal set; }
        /// <summary>Barcode type, numbered as the toolkit's PixBarcodeType.</summary>
        public int Type { get; internal set; }
    }
}

namespace PixTools.PixScan
{
    public enum PixScanType { Feeder, SingleSided, Duplex, DualSided, SkipBackSide, Flatbed }
    public enum PixPageSide { Front, Back }
    public enum SideSource { Feeder, Wait }
    public enum BlankPageDeletionMode { Off, On }
    public enum PixScanAhead { Off, Multiple }

    public class PixFeederEmptyException : PixException { public PixFeederEmptyException() : base("The feeder is empty.") { } }
    public class PixPaperJamException : PixException { public PixPaperJamException() : base("Paper jam.") { } }
    public class PixDoubleFeedException : PixException { public PixDoubleFeedException() : base("Double feed.") { } }

    public class EndorserInformation
    {
        public int Id { get; internal set; }
        public string LastEndorserString { get; internal set; }
    }

    public class ProcessConfig
    {
        public bool SkipBlankSide { get; set; }
    }

    /// <summary>One scanned side: one image per stream (the virtual scanners have one stream a side).</summary>
    public class PageSide : IDisposable
    {
        internal PageSide(PixPageSide side, SideSource source, PixImage image)
        {
            SideID = side;
            SideSource = source;
            Streams = new ReadOnlyCollection<PixImage>(new[] { image });
        }
        public PixPageSide SideID { get; }
        public SideSource SideSource { get; }
        public ReadOnlyCollection<PixImage> Streams { get; }
        /// <summary>The virtual scanners report no endorser strings.</summary>
        public ReadOnlyCollection<EndorserInformation> EndorserInformationList => null;
        public void Dispose() { foreach (var image in Streams) image.Dispose(); }
    }

    /// <summary>Turns a scanned page into a PixImage at the colour format and resolution the driver asks.</summary>
    public class ToPixImageDriver : IDisposable
    {
        internal PixImage Scan(string file, ColorFormat format, int dpiX, int dpiY, int brightness, int contrast)
        {
            using (var page = new PixImage(file, 0, null))
            {
                double srcX = (double)page.XResolution, srcY = (double)page.YResolution;
                int width = Math.Max(1, (int)Math.Round(page.Width * (srcX > 0 ? dpiX / srcX : 1)));
                int height = Math.Max(1, (int)Math.Round(page.Height * (srcY > 0 ? dpiY / srcY : 1)));
                var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(page.Bitmap, new Rectangle(0, 0, width, height), 0, 0, page.Width, page.Height, GraphicsUnit.Pixel);
                }
                // Contrast 128 and brightness 128 leave the page as it is; 0..255 scale around mid-grey and shift it, clamped to 0..255.
                double c = contrast / 128.0, shift = 127.5 * (1 - c) + brightness - 128;
                var lut = new byte[256];
                for (int i = 0; i < 256; i++) lut[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(c * i + shift)));
                using (bitmap)
                    return PixImage.FromBitmap(Pixels.Transcode(bitmap, format, lut, 128), format, dpiX, dpiY);
            }
        }

        public void Dispose() { }
    }

    /// <summary>Runs the scanner: each Run scans the next file of the feeder as one page side.</summary>
    public class PipeProcess : IDisposable
    {
        private readonly ScanDriver driver;
        private readonly ToPixImageDriver imageDriver;
        private int sides;

        public PipeProcess(ScanDriver driver, ToPixImageDriver imageDriver)
        {
            this.driver = driver;
            this.imageDriver = imageDriver;
        }

        /// <summary>Throws PixFeederEmptyException when the feeder holds no unscanned file.</summary>
        public PageSide Run(ProcessConfig config)
        {
            var source = driver.ScanSource.Value;
            var side = source == PixScanType.Duplex && sides++ % 2 == 1 ? PixPageSide.Back : PixPageSide.Front;
            var image = imageDriver.Scan(Feeder.Next(), driver.ColorFormat, driver.Dpi(TagId.XResolution), driver.Dpi(TagId.YResolution),
                (int)driver.GetTag(TagId.Brightness).Value, (int)driver.GetTag(TagId.Contrast).Value);
            image.Features["StreamID"] = 0;
            return new PageSide(side, source == PixScanType.Flatbed ? SideSource.Wait : SideSource.Feeder, image);
        }

        public void ClosePipe() => sides = 0;

        public void Dispose() => ClosePipe();
    }
}
