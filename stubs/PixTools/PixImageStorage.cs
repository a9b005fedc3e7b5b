// Stand-in for the imaging SDK's file storage: TIFF through BitMiracle.LibTiff.NET, JPEG/PNG through System.Drawing, PDF in PixPdf.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using PixTools.PixCore;

namespace PixTools.PixImaging
{
    /// <summary>Compressions; the numbers are those of the toolkit's ImageCompression (TIFF codes), so a cast carries one into the other.</summary>
    public enum PixCompression
    {
        Undefined = 0, None = 1, NoCompression = 1, CompressG3 = 3, CompressG4 = 4, Lzw = 5, Jpeg = 6, SanerenJpeg = 7,
        Deflate = 50013, Jpeg2000 = 50016, PackBits = 32773
    }

    public enum OpenFileMode { None, New, Create, WriteIfNotExisting, Multi }

    public class PixCompressionSettings
    {
        /// <summary><paramref name="colorFormat"/> ColorFormat.Empty keeps the image's format.</summary>
        public PixCompressionSettings(ColorFormat colorFormat, PixCompression compression)
        {
            ColorFormat = colorFormat ?? ColorFormat.Empty;
            Compression = compression;
        }

        public ColorFormat ColorFormat { get; private set; }
        public PixCompression Compression { get; private set; }
    }

    /// <summary>An image file opened whole: its pages are decoded at once and stay usable after CloseFile and Dispose.</summary>
    public class PixImageStorage : IDisposable
    {
        private PixImageStorage(string path, IReplaceableIO io)
        {
            FileName = path;
            PixFileType type;
            Images = new ReadOnlyCollection<PixImage>(Read(path, io, -1, out type));
            FileType = type;
        }

        public static PixImageStorage Open(string path) { return new PixImageStorage(path, null); }

        public static PixImageStorage Open(string path, PixFileAccess access) { return new PixImageStorage(path, null); }

        public static PixImageStorage Open(string path, IReplaceableIO io) { return new PixImageStorage(path, io); }

        public IList<PixImage> Images { get; private set; }

        public PixFileType FileType { get; private set; }

        public string FileName { get; private set; }

        /// <summary>The file was read whole when opened, so nothing stays open.</summary>
        public void CloseFile() { }

        public void Dispose()
        {
            foreach (var image in Images) image.Dispose();
        }

        public static PixImage Save(PixImage image, PixFileType fileType, string path, PixCompressionSettings settings, OpenFileMode mode, IReplaceableIO io)
        {
            return Save(image, fileType, path, 0, settings, mode, io);
        }

        /// <summary>Writes the image as page <paramref name="pageIndex"/>: OpenFileMode.Multi appends it to the file when the index
        /// is above 0, other modes write a new file. Returns the image as saved (format, file and compression).</summary>
        public static PixImage Save(PixImage image, PixFileType fileType, string path, int pageIndex, PixCompressionSettings settings, OpenFileMode mode, IReplaceableIO io)
        {
            var compression = settings.Compression == PixCompression.Undefined ? PixCompression.PackBits
                : settings.Compression == PixCompression.SanerenJpeg ? PixCompression.Jpeg : settings.Compression;
            var format = settings.ColorFormat.IsEmpty ? image.ColorFormat : settings.ColorFormat;
            if (mode == OpenFileMode.WriteIfNotExisting && File.Exists(io == null ? path : io.NormalizeFileName(path)))
                throw new PixException("The file already exists: " + path);
            bool append = mode == OpenFileMode.Multi && pageIndex > 0;
            PixImage saved;
            switch (fileType)
            {
                case PixFileType.Tiff:
                    if (compression == PixCompression.Jpeg2000) throw new PixException("TIFF cannot hold JPEG 2000 data.");
                    saved = Prepare(image, format, compression);
                    using (var stream = RioStream.Open(path, io, fileType, !append))
                        Tiffs.Write(stream, path, saved, compression, append);
                    break;
                case PixFileType.Pdf:
                    compression = compression == PixCompression.Jpeg ? compression : PixCompression.Deflate;
                    saved = Prepare(image, compression == PixCompression.Jpeg ? ColorFormat.Rgb : format, compression);
                    var old = append ? RioStream.ReadAll(path, io) : null;
                    RioStream.WriteAll(path, io, fileType, PixPdf.Write(old, saved, compression == PixCompression.Jpeg));
                    break;
                case PixFileType.Jpeg:
                case PixFileType.Png:
                    if (append) throw new PixException(fileType + " files hold one page.");
                    compression = fileType == PixFileType.Jpeg ? PixCompression.Jpeg : PixCompression.Deflate;
                    saved = Prepare(image, fileType == PixFileType.Jpeg ? ColorFormat.Rgb : format, compression);
                    using (var ms = new MemoryStream())
                    {
                        SaveGdi(saved.Bitmap, ms, fileType);
                        RioStream.WriteAll(path, io, fileType, GdiDpi(ms.ToArray(), fileType, saved.DpiX, saved.DpiY));
                    }
                    break;
                default:
                    throw new PixException("Saving " + fileType + " files is not supported.");
            }
            var info = saved.StorageInformation;
            info.FileType = fileType;
            info.FileName = path;
            info.CompressionSettings = info.OriginalCompressionSettings = new PixCompressionSettings(saved.ColorFormat, compression);
            return saved;
        }

        /// <summary>A copy of the image in the format a save writes: the asked format, made bilevel for CCITT and
        /// 8-bit gray or RGB for JPEG.</summary>
        private static PixImage Prepare(PixImage image, ColorFormat format, PixCompression compression)
        {
            if (compression == PixCompression.CompressG3 || compression == PixCompression.CompressG4)
            {
                if (format.Bpp != 1)
                    using (var t = new PixImageTransformer { Threshold = new PixThreshold(ThresholdAlgorithm.Global, ThresholdMode.Default) })
                        return t.Apply(image);
            }
            else if (compression == PixCompression.Jpeg && format.Bpp != 24 && (format.Bpp != 8 || format.Photometric != PixPhotometric.MinIsBlack))
                format = format.IsColor ? ColorFormat.Rgb : ColorFormat.Gray8White1;
            return image.ConvertTo(format.Photometric == PixPhotometric.Palette && image.ColorFormat.Photometric != PixPhotometric.Palette ? ColorFormat.Rgb : format);
        }

        internal static void SaveGdi(Bitmap bitmap, Stream stream, PixFileType type)
        {
            if (type == PixFileType.Png) { bitmap.Save(stream, ImageFormat.Png); return; }
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using (var parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
                bitmap.Save(stream, codec, parameters);
            }
        }

        /// <summary>Decodes the pages of a file (only page <paramref name="onlyPage"/> when not negative), reading through <paramref name="io"/>.</summary>
        internal static List<PixImage> Read(string path, IReplaceableIO io, int onlyPage, out PixFileType type)
        {
            var data = RioStream.ReadAll(path, io);
            type = Detect(data);
            List<PixImage> pages;
            PixCompression compression = PixCompression.Undefined;
            try
            {
                switch (type)
                {
                    case PixFileType.Tiff: pages = Tiffs.Read(new MemoryStream(data), path, onlyPage); break;
                    case PixFileType.Pdf: pages = PixPdf.Read(data, onlyPage); compression = PixCompression.Deflate; break;
                    case PixFileType.Undefined: throw new PixException("Unknown file format: " + path);
                    default:
                        pages = new List<PixImage> { DecodeGdi(data, type, 0) };
                        compression = type == PixFileType.Jpeg ? PixCompression.Jpeg : type == PixFileType.Png ? PixCompression.Deflate : type == PixFileType.Gif ? PixCompression.Lzw : PixCompression.None;
                        break;
                }
            }
            catch (Exception e) when (!(e is PixException))
            {
                throw new PixException("Cannot read " + path + ": " + e.Message, e);
            }
            if (onlyPage >= 0 && pages.Count == 0) throw new PixException("The file has no page " + onlyPage + ": " + path);
            foreach (var page in pages)
            {
                var info = page.StorageInformation;
                info.FileType = type;
                info.FileName = path;
                if (compression != PixCompression.Undefined)
                    info.CompressionSettings = info.OriginalCompressionSettings = new PixCompressionSettings(page.ColorFormat, compression);
            }
            return pages;
        }

        /// <summary>Decodes a JPEG, PNG, BMP or GIF file; libgdiplus gives gray PNG and JPEG files as colour, so they are made gray again.</summary>
        internal static PixImage DecodeGdi(byte[] data, PixFileType type, int dpi)
        {
            var bitmap = new Bitmap(new MemoryStream(data));
            var found = GdiDpi(data, type);
            var image = PixImage.FromBitmap(bitmap, null, dpi > 0 ? dpi : found[0] > 0 ? found[0] : (int)Math.Round(bitmap.HorizontalResolution),
                                            dpi > 0 ? dpi : found[1] > 0 ? found[1] : (int)Math.Round(bitmap.VerticalResolution));
            int gray = type == PixFileType.Png && data.Length > 25 && data[25] == 0 ? data[24] : 0;
            for (int i = 2; type == PixFileType.Jpeg && i + 9 < data.Length && data[i] == 0xFF; i += 2 + Be(data, i + 2, 2))
                if (data[i + 1] >= 0xC0 && data[i + 1] <= 0xC2) { gray = data[i + 9] == 1 ? 8 : 0; break; }
            if (gray < 2 || image.ColorFormat.Bpp != 24) return image;
            using (image) return image.ConvertTo(gray == 4 ? ColorFormat.Gray4White1 : ColorFormat.Gray8White1);
        }

        // libgdiplus neither writes nor reads the resolution of JPEG (JFIF density) and PNG (pHYs) files, so it is done here.
        private static int Be(byte[] d, int i, int n) { int v = 0; for (int k = 0; k < n; k++) v = v << 8 | d[i + k]; return v; }

        private static bool IsJfif(byte[] d) { return d.Length > 18 && d[3] == 0xE0 && d[6] == 'J' && d[7] == 'F'; }

        /// <summary>The resolution a JPEG or PNG file holds, 0 where none.</summary>
        private static int[] GdiDpi(byte[] d, PixFileType type)
        {
            if (type == PixFileType.Jpeg && IsJfif(d) && (d[13] == 1 || d[13] == 2))
                return new[] { Be(d, 14, 2), Be(d, 16, 2) }.Select(v => d[13] == 1 ? v : (int)Math.Round(v * 2.54)).ToArray();
            for (int i = 8; type == PixFileType.Png && i + 20 < d.Length; i += 12 + Be(d, i, 4))
                if (Be(d, i + 4, 4) == 0x70485973 && d[i + 16] == 1)
                    return new[] { (int)Math.Round(Be(d, i + 8, 4) * 0.0254), (int)Math.Round(Be(d, i + 12, 4) * 0.0254) };
            return new[] { 0, 0 };
        }

        /// <summary>The JPEG or PNG file with its resolution set.</summary>
        private static byte[] GdiDpi(byte[] d, PixFileType type, int dpiX, int dpiY)
        {
            if (type == PixFileType.Jpeg && IsJfif(d))
            {
                d[13] = 1; d[14] = (byte)(dpiX >> 8); d[15] = (byte)dpiX; d[16] = (byte)(dpiY >> 8); d[17] = (byte)dpiY;
                return d;
            }
            if (type != PixFileType.Png) return d;
            var chunk = new byte[21];
            new byte[] { 0, 0, 0, 9, (byte)'p', (byte)'H', (byte)'Y', (byte)'s' }.CopyTo(chunk, 0);
            int ppmX = (int)Math.Round(dpiX / 0.0254), ppmY = (int)Math.Round(dpiY / 0.0254);
            for (int k = 0; k < 4; k++) { chunk[8 + k] = (byte)(ppmX >> (24 - 8 * k)); chunk[12 + k] = (byte)(ppmY >> (24 - 8 * k)); }
            chunk[16] = 1;
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 17; i++) { crc ^= chunk[i]; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            for (int k = 0; k < 4; k++) chunk[17 + k] = (byte)(~crc >> (24 - 8 * k));
            return d.Take(33).Concat(chunk).Concat(d.Skip(33)).ToArray();
        }

        private static PixFileType Detect(byte[] d)
        {
            Func<string, bool> starts = magic => d.Length >= magic.Length && magic.Select((c, i) => d[i] == c).All(b => b);
            if (starts("II*\0") || starts("MM\0*")) return PixFileType.Tiff;
            if (starts("\xFF\xD8\xFF")) return PixFileType.Jpeg;
            if (starts("\x89PNG")) return PixFileType.Png;
            if (starts("%PDF")) return PixFileType.Pdf;
            if (starts("BM")) return PixFileType.Bmp;
            if (starts("GIF8")) return PixFileType.Gif;
            return PixFileType.Undefined;
        }
    }

    /// <summary>TIFF pages through LibTiff.NET: 1/4/8-bit gray either way, palette and 24-bit RGB, with all the TIFF compressions.</summary>
    internal static class Tiffs
    {
        private class ThrowingHandler : TiffErrorHandler
        {
            public override void WarningHandler(Tiff tif, string method, string format, params object[] args) { }
            public override void WarningHandlerExt(Tiff tif, object clientData, string method, string format, params object[] args) { }
            public override void ErrorHandler(Tiff tif, string method, string format, params object[] args)
            {
                throw new PixException(method + ": " + string.Format(format, args));
            }
            public override void ErrorHandlerExt(Tiff tif, object clientData, string method, string format, params object[] args) { }
        }

        static Tiffs() { Tiff.SetErrorHandler(new ThrowingHandler()); }

        internal static List<PixImage> Read(Stream stream, string name, int onlyPage)
        {
            var pages = new List<PixImage>();
            using (var tif = Tiff.ClientOpen(name, "r", stream, new TiffStream()))
            {
                if (tif == null) throw new PixCantOpenFileException("Not a TIFF file: " + name);
                int count = tif.NumberOfDirectories();
                for (int p = onlyPage < 0 ? 0 : onlyPage; p < (onlyPage < 0 ? count : Math.Min(count, onlyPage + 1)); p++)
                {
                    tif.SetDirectory((short)p);
                    pages.Add(ReadPage(tif));
                }
            }
            return pages;
        }

        private static int Field(Tiff tif, TiffTag tag, int fallback)
        {
            var v = tif.GetField(tag);
            return v == null ? fallback : v[0].ToInt();
        }

        private static PixImage ReadPage(Tiff tif)
        {
            int w = Field(tif, TiffTag.IMAGEWIDTH, 0), h = Field(tif, TiffTag.IMAGELENGTH, 0);
            int bps = Field(tif, TiffTag.BITSPERSAMPLE, 1), spp = Field(tif, TiffTag.SAMPLESPERPIXEL, 1);
            var photo = (Photometric)Field(tif, TiffTag.PHOTOMETRIC, spp >= 3 ? 2 : 1);
            var comp = (Compression)Field(tif, TiffTag.COMPRESSION, 1);
            bool contig = Field(tif, TiffTag.PLANARCONFIG, 1) == 1 && !tif.IsTiled();
            Bitmap bitmap;
            ColorFormat format;
            if (spp == 1 && (bps == 1 || bps == 4 || bps == 8) && contig && (photo == Photometric.MINISWHITE || photo == Photometric.MINISBLACK || photo == Photometric.PALETTE))
            {
                format = new ColorFormat(1, bps, photo == Photometric.MINISWHITE ? PixPhotometric.MinIsWhite : photo == Photometric.MINISBLACK ? PixPhotometric.MinIsBlack : PixPhotometric.Palette);
                Color[] palette = null;
                var map = tif.GetField(TiffTag.COLORMAP);
                if (map != null)
                {
                    ushort[] r = map[0].ToUShortArray(), g = map[1].ToUShortArray(), b = map[2].ToUShortArray();
                    int shift = r.Concat(g).Concat(b).Any(v => v > 255) ? 8 : 0;
                    palette = r.Select((v, i) => Color.FromArgb(v >> shift, g[i] >> shift, b[i] >> shift)).ToArray();
                }
                bitmap = Pixels.Create(w, h, format, palette);
                CopyRows(tif, bitmap, false, 1);
            }
            else if (spp >= 3 && bps == 8 && contig && (photo == Photometric.RGB || photo == Photometric.YCBCR && comp == Compression.JPEG))
            {
                if (photo == Photometric.YCBCR) tif.SetField(TiffTag.JPEGCOLORMODE, JpegColorMode.RGB);
                format = ColorFormat.Rgb;
                bitmap = new Bitmap(w, h, PixelFormat.Format24bppRgb);
                CopyRows(tif, bitmap, true, spp);
            }
            else
            {
                var raster = new int[w * h];
                if (!tif.ReadRGBAImageOriented(w, h, raster, Orientation.TOPLEFT)) throw new PixException("Cannot decode the TIFF page.");
                format = ColorFormat.Rgb;
                bitmap = new Bitmap(w, h, PixelFormat.Format24bppRgb);
                var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                var row = new byte[data.Stride];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int v = raster[y * w + x];
                        row[3 * x] = (byte)Tiff.GetB(v); row[3 * x + 1] = (byte)Tiff.GetG(v); row[3 * x + 2] = (byte)Tiff.GetR(v);
                    }
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
                bitmap.UnlockBits(data);
            }
            var xres = tif.GetField(TiffTag.XRESOLUTION);
            var yres = tif.GetField(TiffTag.YRESOLUTION);
            double unit = (ResUnit)Field(tif, TiffTag.RESOLUTIONUNIT, 2) == ResUnit.CENTIMETER ? 2.54 : 1;
            var image = PixImage.FromBitmap(bitmap, format, xres == null ? 0 : (int)Math.Round(xres[0].ToFloat() * unit), yres == null ? 0 : (int)Math.Round(yres[0].ToFloat() * unit));
            var pix = comp == Compression.NONE ? PixCompression.None : comp == Compression.CCITTRLE || comp == Compression.CCITTFAX3 ? PixCompression.CompressG3
                : comp == Compression.CCITTFAX4 ? PixCompression.CompressG4 : comp == Compression.LZW ? PixCompression.Lzw
                : comp == Compression.JPEG || comp == Compression.OJPEG ? PixCompression.Jpeg : comp == Compression.PACKBITS ? PixCompression.PackBits
                : comp == Compression.DEFLATE || comp == Compression.ADOBE_DEFLATE ? PixCompression.Deflate : PixCompression.Undefined;
            image.StorageInformation.CompressionSettings = image.StorageInformation.OriginalCompressionSettings = new PixCompressionSettings(image.ColorFormat, pix);
            return image;
        }

        /// <summary>Copies the scanlines into the bitmap; <paramref name="rgb"/> turns RGB(A) samples into the bitmap's BGR.</summary>
        private static void CopyRows(Tiff tif, Bitmap bitmap, bool rgb, int spp)
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            try
            {
                var line = new byte[tif.ScanlineSize()];
                var row = new byte[data.Stride];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    tif.ReadScanline(line, y);
                    if (rgb)
                        for (int x = 0; x < bitmap.Width; x++) { row[3 * x] = line[spp * x + 2]; row[3 * x + 1] = line[spp * x + 1]; row[3 * x + 2] = line[spp * x]; }
                    else
                        Array.Copy(line, row, Math.Min(line.Length, row.Length));
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>Writes the image as a new file, or as one more page after the pages already in the file.</summary>
        internal static void Write(Stream stream, string name, PixImage image, PixCompression compression, bool append)
        {
            using (var tif = Tiff.ClientOpen(name, append ? "a" : "w", stream, new TiffStream()))
            {
                if (tif == null) throw new PixCantOpenFileException("Cannot write TIFF file: " + name);
                var format = image.ColorFormat;
                var bitmap = image.Bitmap;
                int w = bitmap.Width, h = bitmap.Height;
                tif.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                tif.SetField(TiffTag.IMAGEWIDTH, w);
                tif.SetField(TiffTag.IMAGELENGTH, h);
                tif.SetField(TiffTag.BITSPERSAMPLE, format.BitsPerSample);
                tif.SetField(TiffTag.SAMPLESPERPIXEL, format.SamplesPerPixel);
                tif.SetField(TiffTag.PHOTOMETRIC, format.SamplesPerPixel == 3 ? Photometric.RGB : format.Photometric == PixPhotometric.Palette ? Photometric.PALETTE
                    : format.MinIsWhite ? Photometric.MINISWHITE : Photometric.MINISBLACK);
                tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tif.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
                tif.SetField(TiffTag.XRESOLUTION, (float)image.DpiX);
                tif.SetField(TiffTag.YRESOLUTION, (float)image.DpiY);
                tif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                tif.SetField(TiffTag.COMPRESSION, compression == PixCompression.None ? Compression.NONE : compression == PixCompression.CompressG3 ? Compression.CCITTFAX3
                    : compression == PixCompression.CompressG4 ? Compression.CCITTFAX4 : compression == PixCompression.Lzw ? Compression.LZW
                    : compression == PixCompression.Jpeg ? Compression.JPEG : compression == PixCompression.Deflate ? Compression.ADOBE_DEFLATE : Compression.PACKBITS);
                if (compression == PixCompression.Jpeg) tif.SetField(TiffTag.JPEGQUALITY, 80);
                if (format.Photometric == PixPhotometric.Palette)
                {
                    var entries = bitmap.Palette.Entries;
                    int n = 1 << format.BitsPerSample;
                    Func<Func<Color, int>, ushort[]> channel = f => Enumerable.Range(0, n).Select(i => (ushort)(i < entries.Length ? f(entries[i]) * 257 : 0)).ToArray();
                    tif.SetField(TiffTag.COLORMAP, channel(c => c.R), channel(c => c.G), channel(c => c.B));
                }
                tif.SetField(TiffTag.ROWSPERSTRIP, compression == PixCompression.CompressG3 || compression == PixCompression.CompressG4 ? h : tif.DefaultStripSize(0));
                var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, bitmap.PixelFormat);
                try
                {
                    var line = new byte[tif.ScanlineSize()];
                    var row = new byte[data.Stride];
                    for (int y = 0; y < h; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                        if (format.Bpp == 24)
                            for (int x = 0; x < w; x++) { line[3 * x] = row[3 * x + 2]; line[3 * x + 1] = row[3 * x + 1]; line[3 * x + 2] = row[3 * x]; }
                        else
                            Array.Copy(row, line, line.Length);
                        if (!tif.WriteScanline(line, y)) throw new PixException("Cannot write TIFF row " + y);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
                tif.WriteDirectory();
            }
        }
    }
}
