// Stand-in for the imaging SDK's PDF support: writes image pages itself; reads pages with poppler-utils (pdfinfo, pdfimages, pdftoppm).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using PixTools.PixScan;

namespace PixTools
{
    /// <summary>
    /// Builds PDF bytes by hand and reads PDF pages back through poppler-utils. Write sends each
    /// object through one shared stream and records its offset, then appends a cross-reference
    /// table that groups consecutive object numbers, followed by a trailer. For an existing PDF, it
    /// finds the last startxref, /Size and page tree by regex, then appends image, content and page
    /// objects and a rewritten page tree as an incremental update. Read writes the PDF to a
    /// temporary folder and calls the tools through Run, which quotes each argument and throws
    /// PixException on a nonzero exit or a tool that cannot start. It decodes each page's PNG and
    /// deletes the folder afterwards.
    /// </summary>
    internal static class PixPdf
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>A PDF holding the page: a new file when <paramref name="old"/> is null, else <paramref name="old"/> (written
        /// here) with the page added as an incremental update. Images are Flate or (<paramref name="jpeg"/>) DCT encoded.</summary>
        internal static byte[] Write(byte[] old, PixImage page, bool jpeg)
        {
            var ms = new MemoryStream();
            var offsets = new SortedDictionary<int, long>();
            Action<string> put = text => { var b = Latin1.GetBytes(text); ms.Write(b, 0, b.Length); };
            Action<int, string, byte[]> obj = (n, dict, stream) =>
            {
                offsets[n] = ms.Position;
                put(n + " 0 obj\n" + dict);
                if (stream != null) { put("\nstream\n"); ms.Write(stream, 0, stream.Length); put("\nendstream"); }
                put("\nendobj\n");
            };
            int size;
            long prev = -1;
            var kids = new List<string>();
            if (old == null)
            {
                put("%PDF-1.4\n%\xE2\xE3\xCF\xD3\n");
                obj(1, "<< /Type /Catalog /Pages 2 0 R >>", null);
                size = 3;
            }
            else
            {
                var text = Latin1.GetString(old);
                var xref = Regex.Matches(text, @"startxref\s+(\d+)").Cast<Match>().LastOrDefault();
                var count = Regex.Matches(text, @"/Size (\d+)").Cast<Match>().LastOrDefault();
                var pages = Regex.Matches(text, @"(?s)\n2 0 obj\n<< /Type /Pages /Kids \[([^\]]*)\]").Cast<Match>().LastOrDefault();
                if (xref == null || count == null || pages == null) throw new PixException("Pages can only be added to PDF files written by PixTools.");
                ms.Write(old, 0, old.Length);
                if (old[old.Length - 1] != '\n') put("\n");
                prev = long.Parse(xref.Groups[1].Value);
                size = int.Parse(count.Groups[1].Value);
                kids.AddRange(Regex.Matches(pages.Groups[1].Value, @"\d+ 0 R").Cast<Match>().Select(m => m.Value));
            }
            int image = size, content = size + 1, pageObj = size + 2;
            size += 3;
            var bitmap = page.Bitmap;
            var format = page.ColorFormat;
            string dict = "<< /Type /XObject /Subtype /Image /Width " + bitmap.Width + " /Height " + bitmap.Height;
            byte[] data;
            if (jpeg)
            {
                using (var jpg = new MemoryStream())
                {
                    PixImaging.PixImageStorage.SaveGdi(bitmap, jpg, PixFileType.Jpeg);
                    data = jpg.ToArray();
                }
                dict += " /BitsPerComponent 8 /ColorSpace /DeviceRGB /Filter /DCTDecode";
            }
            else
            {
                data = Zlib(Samples(bitmap, format.Bpp));
                string space = format.Bpp == 24 ? "/DeviceRGB" : "/DeviceGray";
                if (format.Photometric == PixPhotometric.Palette)
                {
                    var entries = bitmap.Palette.Entries.Take(1 << format.BitsPerSample).ToArray();
                    space = "[/Indexed /DeviceRGB " + (entries.Length - 1) + " <" + string.Concat(entries.Select(c => c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"))) + ">]";
                }
                dict += " /BitsPerComponent " + (format.Bpp == 24 ? 8 : format.BitsPerSample) + " /ColorSpace " + space
                      + (format.MinIsWhite ? " /Decode [1 0]" : "") + " /Filter /FlateDecode";
            }
            obj(image, dict + " /Length " + data.Length + " >>", data);
            double width = bitmap.Width * 72.0 / Math.Max(1, page.DpiX), height = bitmap.Height * 72.0 / Math.Max(1, page.DpiY);
            var draw = Latin1.GetBytes(string.Format(System.Globalization.CultureInfo.InvariantCulture, "q {0:0.###} 0 0 {1:0.###} 0 0 cm /Im0 Do Q", width, height));
            obj(content, "<< /Length " + draw.Length + " >>", draw);
            obj(pageObj, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.###} {1:0.###}] /Resources << /XObject << /Im0 {2} 0 R >> >> /Contents {3} 0 R >>", width, height, image, content), null);
            kids.Add(pageObj + " 0 R");
            obj(2, "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>", null);
            long start = ms.Position;
            put("xref\n");
            if (old == null) put("0 1\n0000000000 65535 f \n");
            foreach (var run in offsets.Keys.GroupBy(n => n - offsets.Keys.Count(k => k < n)))
            {
                put(run.First() + " " + run.Count() + "\n");
                foreach (var n in run) put(offsets[n].ToString("D10") + " 00000 n \n");
            }
            put("trailer\n<< /Size " + size + " /Root 1 0 R" + (prev >= 0 ? " /Prev " + prev : "") + " >>\nstartxref\n" + start + "\n%%EOF\n");
            return ms.ToArray();
        }

        /// <summary>The bitmap's rows packed as PDF samples (RGB order for colour).</summary>
        private static byte[] Samples(Bitmap bitmap, int bpp)
        {
            int rowBytes = (bitmap.Width * bpp + 7) / 8;
            var samples = new byte[rowBytes * bitmap.Height];
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            for (int y = 0; y < bitmap.Height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, samples, y * rowBytes, rowBytes);
            bitmap.UnlockBits(data);
            if (bpp == 24)
                for (int i = 0; i < samples.Length; i += 3) { var t = samples[i]; samples[i] = samples[i + 2]; samples[i + 2] = t; }
            return samples;
        }

        private static byte[] Zlib(byte[] data)
        {
            var ms = new MemoryStream();
            ms.WriteByte(0x78);
            ms.WriteByte(0x9C);
            using (var deflate = new DeflateStream(ms, CompressionMode.Compress, true)) deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (var x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            uint adler = (b << 16) | a;
            ms.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
            return ms.ToArray();
        }

        /// <summary>The pages of a PDF as images, as ReadFileDriver.PDFRendering says: a page's one image is taken as it is
        /// (pdfimages), other pages, or all with Enforce, are rendered (pdftoppm).</summary>
        internal static List<PixImage> Read(byte[] pdf, int onlyPage)
        {
            var settings = ReadFileDriver.PDFRendering;
            var dir = Path.Combine(Path.GetTempPath(), "pixpdf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var file = Path.Combine(dir, "in.pdf");
                File.WriteAllBytes(file, pdf);
                int pages = int.Parse(Regex.Match(Run("pdfinfo", file), @"^Pages:\s+(\d+)", RegexOptions.Multiline).Groups[1].Value);
                var images = Run("pdfimages", "-list", file).Split('\n').Skip(2).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(c => c.Length > 13 && c[2] == "image").Select(c => new { Page = int.Parse(c[0]), Ppi = int.Parse(c[12]) }).ToList();
                var result = new List<PixImage>();
                for (int p = onlyPage < 0 ? 1 : onlyPage + 1; p <= (onlyPage < 0 ? pages : Math.Min(pages, onlyPage + 1)); p++)
                {
                    var own = images.Where(i => i.Page == p).ToList();
                    bool render = settings.Rendering == PixPDFRendering.Enforce || own.Count != 1;
                    if (render && settings.Rendering == PixPDFRendering.Off)
                        throw new PixException("PDF page " + p + " holds no single image and rendering is off.");
                    int dpi = own.Count > 0 && (!render || settings.DetectPageResolution) ? own[0].Ppi : settings.Resolution;
                    var prefix = Path.Combine(dir, "p" + p + "_");
                    if (render) Run("pdftoppm", "-f", p.ToString(), "-l", p.ToString(), "-r", dpi.ToString(), "-png", "-singlefile", file, prefix);
                    else Run("pdfimages", "-f", p.ToString(), "-l", p.ToString(), "-png", file, prefix);
                    var png = Directory.GetFiles(dir, "p" + p + "_*.png").OrderBy(f => f, StringComparer.Ordinal).First();
                    result.Add(PixImaging.PixImageStorage.DecodeGdi(File.ReadAllBytes(png), PixFileType.Png, dpi));
                }
                return result;
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        private static string Run(string tool, params string[] args)
        {
            var info = new ProcessStartInfo(tool, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            };
            try
            {
                using (var process = Process.Start(info))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new PixException(tool + " failed: " + error.Result.Trim());
                    return output;
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                throw new PixException(tool + " (poppler-utils) cannot be run: " + e.Message, e);
            }
        }
    }
}
