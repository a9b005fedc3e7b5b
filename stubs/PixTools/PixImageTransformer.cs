// Stand-in for the imaging SDK's image transformer: scaling, brightness/contrast, threshold to 1 bit and rotation.
using System;
using System.Drawing;

namespace PixTools.PixImaging
{
    public enum ThresholdAlgorithm { Global }

    public enum ThresholdMode { Default }

    public class PixThreshold
    {
        // One global threshold is the only kind there is here.
        public PixThreshold(ThresholdAlgorithm algorithm, ThresholdMode mode) { }
    }

    /// <summary>A brightness or contrast level: 128 leaves the image as it is, lower darkens (flattens), higher brightens (steepens).</summary>
    public class BrightnessContrast
    {
        public BrightnessContrast(byte value) { Value = value; }
        public byte Value { get; private set; }
    }

    /// <summary>What PixImage.Clone(transformer) does, in this order: scale, brightness, contrast, threshold, orientation.</summary>
    public class PixImageTransformer : IDisposable
    {
        public PixThreshold Threshold { get; set; }
        public BrightnessContrast Brightness { get; set; }
        public BrightnessContrast Contrast { get; set; }
        /// <summary>Turn applied to the page; Orientation90 (Left) is 90 degrees clockwise.</summary>
        public PixOrientation Orientation { get; set; } = PixOrientation.Orientation0;
        /// <summary>Scale factor per axis (1 keeps the size); the resolution scales with it, so the page keeps its physical size.</summary>
        public PointF Scale { get; set; } = new PointF(1, 1);

        public void Dispose() { }

        internal PixImage Apply(PixImage image)
        {
            var result = image.Clone();
            Func<ColorFormat, ColorFormat> noPalette = f => f.Photometric == PixPhotometric.Palette ? ColorFormat.Rgb : f;
            Action<Bitmap, ColorFormat, int, int> replace = (bitmap, format, dpiX, dpiY) =>
            {
                var next = image.CopyInfo(PixImage.FromBitmap(bitmap, format, dpiX, dpiY));
                result.Dispose();
                result = next;
            };
            if (Scale.X != 1 || Scale.Y != 1)
            {
                var format = noPalette(result.ColorFormat);
                replace(Pixels.Resize(result.Bitmap, format, Math.Max(1, (int)Math.Round(result.Width * Scale.X)), Math.Max(1, (int)Math.Round(result.Height * Scale.Y))),
                        format, (int)Math.Round(result.DpiX * Scale.X), (int)Math.Round(result.DpiY * Scale.Y));
            }
            if (Brightness != null || Contrast != null)
            {
                var lut = new byte[256];
                int offset = Brightness == null ? 0 : Brightness.Value - 128;
                double c = Contrast == null ? 0 : Math.Min(254, (Contrast.Value - 128) * 2);
                double factor = 259 * (c + 255) / (255 * (259 - c));
                for (int i = 0; i < 256; i++) lut[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(factor * (i + offset - 128) + 128)));
                var format = noPalette(result.ColorFormat);
                replace(Pixels.Transcode(result.Bitmap, format, lut, 128), format, result.DpiX, result.DpiY);
            }
            if (Threshold != null && result.ColorFormat.Bpp != 1)
                replace(Pixels.Transcode(result.Bitmap, ColorFormat.BlackWhite0, null, Pixels.OtsuThreshold(result.Bitmap)), ColorFormat.BlackWhite0, result.DpiX, result.DpiY);
            int turn = ((int)Orientation - 1) % 4;
            if (turn > 0)
                replace(Pixels.Rotate(result.Bitmap, turn == 1 ? RotateFlipType.Rotate90FlipNone : turn == 2 ? RotateFlipType.Rotate180FlipNone : RotateFlipType.Rotate270FlipNone),
                        result.ColorFormat, turn == 2 ? result.DpiX : result.DpiY, turn == 2 ? result.DpiY : result.DpiX);
            return result;
        }
    }
}
