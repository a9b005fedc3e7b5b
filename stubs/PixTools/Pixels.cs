// Stand-in for the imaging SDK's pixel engine: format conversion and point operations on System.Drawing bitmaps.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PixTools
{
    internal static class Pixels
    {
        internal static PixelFormat PixelFormatOf(int bpp)
        {
            return bpp == 1 ? PixelFormat.Format1bppIndexed : bpp == 4 ? PixelFormat.Format4bppIndexed : bpp == 8 ? PixelFormat.Format8bppIndexed : PixelFormat.Format24bppRgb;
        }

        internal static int BppOf(PixelFormat format)
        {
            return Image.GetPixelFormatSize(format);
        }

        internal static Color[] GrayPalette(int bits, bool minIsWhite)
        {
            int n = 1 << bits;
            var colors = new Color[n];
            for (int i = 0; i < n; i++)
            {
                int v = i * 255 / (n - 1);
                if (minIsWhite) v = 255 - v;
                colors[i] = Color.FromArgb(v, v, v);
            }
            return colors;
        }

        /// <summary>A blank bitmap of the given format; <paramref name="palette"/> is only used by palette formats.</summary>
        internal static Bitmap Create(int width, int height, ColorFormat format, Color[] palette = null)
        {
            var bitmap = new Bitmap(width, height, PixelFormatOf(format.Bpp));
            if (format.Bpp <= 8)
            {
                var colors = format.Photometric == PixPhotometric.Palette && palette != null ? palette : GrayPalette(format.BitsPerSample, format.MinIsWhite);
                var pal = bitmap.Palette;
                for (int i = 0; i < pal.Entries.Length; i++) pal.Entries[i] = i < colors.Length ? colors[i] : Color.Black;
                bitmap.Palette = pal;
            }
            return bitmap;
        }

        /// <summary>Keeps 1/4/8 bpp indexed and 24bpp RGB bitmaps; draws any other one on white into a new 24bpp one.</summary>
        internal static Bitmap Normalize(Bitmap bitmap)
        {
            var bpp = bitmap.PixelFormat;
            if (bpp == PixelFormat.Format1bppIndexed || bpp == PixelFormat.Format4bppIndexed || bpp == PixelFormat.Format8bppIndexed || bpp == PixelFormat.Format24bppRgb)
                return bitmap;
            var result = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format24bppRgb);
            if (bitmap.HorizontalResolution > 0 && bitmap.VerticalResolution > 0) result.SetResolution(bitmap.HorizontalResolution, bitmap.VerticalResolution);
            using (var g = Graphics.FromImage(result))
            {
                g.Clear(Color.White);
                g.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            }
            bitmap.Dispose();
            return result;
        }

        /// <summary>The colour format of a normalised bitmap: gray when its palette is a gray ramp (either way), else palette.</summary>
        internal static ColorFormat Describe(Bitmap bitmap)
        {
            int bits = BppOf(bitmap.PixelFormat);
            if (bits > 8) return ColorFormat.Rgb;
            var entries = bitmap.Palette.Entries;
            int n = 1 << bits;
            bool up = entries.Length == n, down = up;
            for (int i = 0; i < entries.Length && (up || down); i++)
            {
                var c = entries[i];
                int v = i * 255 / (n - 1);
                bool gray = c.R == c.G && c.G == c.B;
                up &= gray && Math.Abs(c.R - v) <= 2;
                down &= gray && Math.Abs(c.R - (255 - v)) <= 2;
            }
            return new ColorFormat(1, bits, up ? PixPhotometric.MinIsBlack : down ? PixPhotometric.MinIsWhite : PixPhotometric.Palette);
        }

        /// <summary>Re-encodes every pixel into <paramref name="to"/> (colour, gray or 1-bit), through <paramref name="lut"/>
        /// per channel when given; 1-bit output is white where the luminance reaches <paramref name="threshold"/>.</summary>
        internal static Bitmap Transcode(Bitmap source, ColorFormat to, byte[] lut, int threshold)
        {
            if (to.Photometric == PixPhotometric.Palette)
                throw new PixException("Conversion to a palette image is not supported.");
            int w = source.Width, h = source.Height;
            var result = Create(w, h, to);
            if (source.HorizontalResolution > 0 && source.VerticalResolution > 0) result.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            var rect = new Rectangle(0, 0, w, h);
            var dd = result.LockBits(rect, ImageLockMode.WriteOnly, result.PixelFormat);
            try
            {
                var row = new byte[dd.Stride];
                bool minIsWhite = to.MinIsWhite;
                int y = 0;
                ForEachRow(source, rgb =>
                {
                    if (lut != null) for (int i = 0; i < rgb.Length; i++) rgb[i] = lut[rgb[i]];
                    Array.Clear(row, 0, row.Length);
                    for (int x = 0, i = 0; x < w; x++, i += 3)
                    {
                        byte r = rgb[i], g = rgb[i + 1], b = rgb[i + 2];
                        if (to.Bpp == 24) { row[i] = b; row[i + 1] = g; row[i + 2] = r; continue; }
                        int lum = (r * 77 + g * 150 + b * 29) >> 8;
                        if (to.BitsPerSample == 1) { if ((lum >= threshold) != minIsWhite) row[x >> 3] |= (byte)(0x80 >> (x & 7)); continue; }
                        int v = minIsWhite ? 255 - lum : lum;
                        if (to.BitsPerSample == 8) row[x] = (byte)v;
                        else row[x >> 1] |= (byte)(((v * 15 + 127) / 255) << ((x & 1) == 0 ? 4 : 0));
                    }
                    Marshal.Copy(row, 0, dd.Scan0 + y++ * dd.Stride, row.Length);
                });
            }
            finally
            {
                result.UnlockBits(dd);
            }
            return result;
        }

        /// <summary>Hands each row of the bitmap to <paramref name="action"/> as R,G,B bytes (one buffer, reused).</summary>
        internal static void ForEachRow(Bitmap bitmap, Action<byte[]> action)
        {
            int w = bitmap.Width, bits = BppOf(bitmap.PixelFormat);
            var pal = new Color[256];
            if (bits <= 8) Array.Copy(bitmap.Palette.Entries, pal, Math.Min(256, bitmap.Palette.Entries.Length));
            var sd = bitmap.LockBits(new Rectangle(0, 0, w, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                var row = new byte[sd.Stride];
                var rgb = new byte[3 * w];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(sd.Scan0 + y * sd.Stride, row, 0, row.Length);
                    for (int x = 0, i = 0; x < w; x++, i += 3)
                    {
                        if (bits == 24) { rgb[i] = row[i + 2]; rgb[i + 1] = row[i + 1]; rgb[i + 2] = row[i]; continue; }
                        int index = bits == 8 ? row[x] : bits == 4 ? (row[x >> 1] >> ((x & 1) == 0 ? 4 : 0)) & 15 : (row[x >> 3] >> (7 - (x & 7))) & 1;
                        var c = pal[index];
                        rgb[i] = c.R; rgb[i + 1] = c.G; rgb[i + 2] = c.B;
                    }
                    action(rgb);
                }
            }
            finally
            {
                bitmap.UnlockBits(sd);
            }
        }

        /// <summary>Global threshold by Otsu's method over the luminance histogram.</summary>
        internal static int OtsuThreshold(Bitmap bitmap)
        {
            var hist = new long[256];
            ForEachRow(bitmap, rgb =>
            {
                for (int i = 0; i < rgb.Length; i += 3) hist[(rgb[i] * 77 + rgb[i + 1] * 150 + rgb[i + 2] * 29) >> 8]++;
            });
            double total = 0, sum = 0;
            for (int i = 0; i < 256; i++) { total += hist[i]; sum += i * (double)hist[i]; }
            double wB = 0, sumB = 0, best = -1;
            int threshold = 128;
            for (int t = 0; t < 256; t++)
            {
                wB += hist[t];
                if (wB == 0 || wB == total) continue;
                sumB += t * (double)hist[t];
                double mB = sumB / wB, mF = (sum - sumB) / (total - wB);
                double between = wB * (total - wB) * (mB - mF) * (mB - mF);
                if (between > best) { best = between; threshold = t + 1; }
            }
            return threshold;
        }

        internal static Bitmap Rotate(Bitmap bitmap, RotateFlipType rotation)
        {
            var result = (Bitmap)bitmap.Clone();
            result.RotateFlip(rotation);
            return result;
        }

        /// <summary>Resamples to width x height (bicubic on RGB), then back into <paramref name="format"/>.</summary>
        internal static Bitmap Resize(Bitmap bitmap, ColorFormat format, int width, int height)
        {
            var rgb = format.Bpp == 24 ? bitmap : Transcode(bitmap, ColorFormat.Rgb, null, 128);
            var result = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(result))
            using (var attributes = new ImageAttributes())
            {
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(rgb, new Rectangle(0, 0, width, height), 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, attributes);
            }
            if (rgb != bitmap) rgb.Dispose();
            if (format.Bpp == 24) return result;
            using (result) return Transcode(result, format, null, 128);
        }
    }
}
