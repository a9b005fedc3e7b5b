// Stand-in for the imaging SDK's PixImage: a page image held as a System.Drawing bitmap (libgdiplus under Mono).
using System;
using System.Collections.Generic;
using System.Drawing;
using PixTools.PixCore;
using PixTools.PixImaging;

namespace PixTools
{
    public partial class PixImage : IDisposable
    {
        // Contract shared by the parts of this stand-in (filled by part 1):
        // - Bitmap holds the pixels; ColorFormat says what they mean (1-bit, gray, RGB).
        // - FromBitmap takes ownership of the bitmap; ConvertTo gives a new image in another colour format.
        // Bitmap is always 1, 4 or 8 bpp indexed (gray palette following the photometric, or a colour palette) or 24bpp RGB.
        internal Bitmap Bitmap;

        public PixImage() { }

        /// <summary>Loads page <paramref name="page"/> of a file, through <paramref name="io"/> when one is given.</summary>
        public PixImage(string path, int page, IReplaceableIO io)
        {
            PixFileType type;
            Take(PixImageStorage.Read(path, io, page, out type)[0]);
        }

        internal static PixImage FromBitmap(Bitmap bitmap, ColorFormat format, int dpiX, int dpiY)
        {
            var image = new PixImage();
            image.Bitmap = Pixels.Normalize(bitmap);
            var found = Pixels.Describe(image.Bitmap);
            image.ColorFormat = format != null && !format.IsEmpty && format.Photometric != PixPhotometric.Undefined && format.Bpp == found.Bpp && format.IsColor == found.IsColor
                && (found.Photometric != PixPhotometric.Palette || format.Photometric == PixPhotometric.Palette) ? format : found;
            image.SetResolution(dpiX, dpiY);
            return image;
        }

        internal PixImage ConvertTo(ColorFormat format)
        {
            if (format == null || format.IsEmpty || format == ColorFormat) return Clone();
            var bitmap = Pixels.Transcode(Bitmap, format, null, 128);
            return CopyInfo(FromBitmap(bitmap, format, DpiX, DpiY));
        }

        public int Width { get { return Bitmap == null ? 0 : Bitmap.Width; } }

        public int Height { get { return Bitmap == null ? 0 : Bitmap.Height; } }

        public Size Size { get { return new Size(Width, Height); } }

        public Rational XResolution { get; private set; }

        public Rational YResolution { get; private set; }

        public ColorFormat ColorFormat { get; private set; } = ColorFormat.Empty;

        public bool Initialized { get { return Bitmap != null; } }

        public string State { get { return Initialized ? "Loaded" : "Empty"; } }

        public StorageInformation StorageInformation { get; private set; } = new StorageInformation();

        public Features Features { get; private set; } = new Features();

        /// <summary>Pixels are decoded when the image is made, so there is nothing left to load.</summary>
        public void ForceLoad() { }

        /// <summary>No file memory is held beside the decoded pixels, which the image still needs.</summary>
        public void UnloadFromMemory() { }

        /// <summary>Replaces the pixels with a copy of <paramref name="bitmap"/>, keeping its format and resolution.</summary>
        public void Import(Bitmap bitmap)
        {
            var image = FromBitmap((Bitmap)bitmap.Clone(), null, (int)Math.Round(bitmap.HorizontalResolution), (int)Math.Round(bitmap.VerticalResolution));
            Bitmap?.Dispose();
            Bitmap = image.Bitmap;
            ColorFormat = image.ColorFormat;
            XResolution = image.XResolution;
            YResolution = image.YResolution;
        }

        /// <summary>A copy of the pixels (1/4/8 bpp indexed or 24bpp RGB) that the caller disposes.</summary>
        public Bitmap GetBitmap()
        {
            return (Bitmap)Bitmap.Clone();
        }

        public Bitmap GetBitmap(ColorFormat format)
        {
            using (var image = ConvertTo(format))
            {
                var bitmap = image.Bitmap;
                image.Bitmap = null;
                return bitmap;
            }
        }

        public PixImage Clone()
        {
            var image = new PixImage { Bitmap = Bitmap == null ? null : (Bitmap)Bitmap.Clone(), ColorFormat = ColorFormat, XResolution = XResolution, YResolution = YResolution };
            return CopyInfo(image);
        }

        public PixImage Clone(PixImageTransformer transformer)
        {
            return transformer.Apply(this);
        }

        public void Dispose()
        {
            Bitmap?.Dispose();
            Bitmap = null;
        }

        internal void SetResolution(int dpiX, int dpiY)
        {
            XResolution = new Rational(dpiX > 0 ? dpiX : 96, 1);
            YResolution = new Rational(dpiY > 0 ? dpiY : 96, 1);
            Bitmap?.SetResolution(XResolution.Numerator, YResolution.Numerator);
        }

        internal int DpiX { get { return (int)Math.Round((double)XResolution); } }

        internal int DpiY { get { return (int)Math.Round((double)YResolution); } }

        /// <summary>Gives <paramref name="image"/> this image's storage information and features; returns it.</summary>
        internal PixImage CopyInfo(PixImage image)
        {
            image.StorageInformation = StorageInformation.Copy();
            image.Features = Features.Copy();
            return image;
        }

        private void Take(PixImage image)
        {
            Bitmap = image.Bitmap;
            ColorFormat = image.ColorFormat;
            XResolution = image.XResolution;
            YResolution = image.YResolution;
            StorageInformation = image.StorageInformation;
            Features = image.Features;
        }
    }

    /// <summary>Where an image was read from or saved to, and how it was compressed there.</summary>
    public class StorageInformation
    {
        public PixFileType FileType { get; internal set; }
        public string FileName { get; internal set; }
        public PixCompressionSettings CompressionSettings { get; internal set; } = new PixCompressionSettings(ColorFormat.Empty, PixCompression.Undefined);
        public PixCompressionSettings OriginalCompressionSettings { get; internal set; } = new PixCompressionSettings(ColorFormat.Empty, PixCompression.Undefined);
        internal StorageInformation Copy() { return (StorageInformation)MemberwiseClone(); }
    }

    /// <summary>What a scanner reported with a page; named values go through the indexer (e.g. "StreamID").</summary>
    public class Features
    {
        private Dictionary<string, object> values = new Dictionary<string, object>();
        public bool PageDeleted { get; set; }
        public bool HardwareJobSeparator { get; set; }
        public PixScan.PixPageSide PageSide { get; set; }
        public IEnumerable<Barcode> BarcodeList { get; set; } = new Barcode[0];
        public object this[string name]
        {
            get { object value; return values.TryGetValue(name, out value) ? value : null; }
            set { values[name] = value; }
        }
        internal Features Copy()
        {
            var copy = (Features)MemberwiseClone();
            copy.values = new Dictionary<string, object>(values);
            return copy;
        }
    }

    /// <summary>Photometric interpretation; numbers as in TIFF and as the toolkit's PixPhotometric (BGR 120).</summary>
    public enum PixPhotometric { Undefined = -1, MinIsWhite = 0, MinIsBlack = 1, BlackIsZero = 1, RGB = 2, Palette = 3, YCbCrLuma = 6, BGR = 120 }

    public partial class ColorFormat : IEquatable<ColorFormat>
    {
        public ColorFormat(int samplesPerPixel, int bitsPerSample, PixPhotometric photometric)
        {
            SamplesPerPixel = samplesPerPixel;
            BitsPerSample = bitsPerSample;
            Photometric = photometric;
        }

        public int SamplesPerPixel { get; private set; }
        public int BitsPerSample { get; private set; }
        public PixPhotometric Photometric { get; private set; }

        public static ColorFormat Empty { get; } = new ColorFormat(0, 0, PixPhotometric.Undefined);
        public static ColorFormat Rgb { get; } = new ColorFormat(3, 8, PixPhotometric.RGB);
        public static ColorFormat Bgr { get; } = new ColorFormat(3, 8, PixPhotometric.BGR);
        public static ColorFormat BlackWhite0 { get; } = new ColorFormat(1, 1, PixPhotometric.MinIsWhite);
        public static ColorFormat BlackWhite1 { get; } = new ColorFormat(1, 1, PixPhotometric.MinIsBlack);
        public static ColorFormat Gray4White0 { get; } = new ColorFormat(1, 4, PixPhotometric.MinIsWhite);
        public static ColorFormat Gray4White1 { get; } = new ColorFormat(1, 4, PixPhotometric.MinIsBlack);
        public static ColorFormat Gray8White0 { get; } = new ColorFormat(1, 8, PixPhotometric.MinIsWhite);
        public static ColorFormat Gray8White1 { get; } = new ColorFormat(1, 8, PixPhotometric.MinIsBlack);

        internal bool IsEmpty { get { return SamplesPerPixel == 0; } }
        internal int Bpp { get { return SamplesPerPixel * BitsPerSample; } }
        internal bool IsColor { get { return SamplesPerPixel == 3 || Photometric == PixPhotometric.Palette; } }
        internal bool MinIsWhite { get { return Photometric == PixPhotometric.MinIsWhite; } }

        public bool Equals(ColorFormat other)
        {
            return !ReferenceEquals(other, null) && SamplesPerPixel == other.SamplesPerPixel && BitsPerSample == other.BitsPerSample && Photometric == other.Photometric;
        }

        public override bool Equals(object obj) { return Equals(obj as ColorFormat); }
        public override int GetHashCode() { return (SamplesPerPixel * 64 + BitsPerSample) * 256 + (int)Photometric; }
        public static bool operator ==(ColorFormat a, ColorFormat b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(ColorFormat a, ColorFormat b) { return !(a == b); }
        public override string ToString() { return string.Format("{0}x{1} {2}", SamplesPerPixel, BitsPerSample, Photometric); }
    }
}
