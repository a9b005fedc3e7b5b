// Stand-in for the imaging SDK's annotation renderer: draws items on a 24bpp RGB bitmap with GDI+.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using HorizontalAlignment = System.Windows.Forms.HorizontalAlignment;
using VerticalAlignment = System.Windows.Forms.VisualStyles.VerticalAlignment;

namespace PixTools.Annotation
{
    /// <summary>Drawing surface in the document's units; Dpi turns font points into those units.</summary>
    internal sealed class Canvas
    {
        private readonly Graphics g;
        private readonly Bitmap bitmap;
        private readonly float dpi;

        internal Canvas(Graphics graphics, Bitmap bitmap, float dpi, MergeAttributes attributes)
        {
            g = graphics;
            this.bitmap = bitmap;
            this.dpi = dpi;
            Words = (attributes & MergeAttributes.AnnotationMergeAttribute_text) != 0;
            Shapes = (attributes & MergeAttributes.AnnotationMergeAttribute_graphics) != 0;
        }

        internal bool Words { get; }
        internal bool Shapes { get; }

        /// <summary>Clockwise quarter turns of an orientation (Orientation0..270 and their antialiased forms).</summary>
        internal static int Quarter(PixOrientation orientation) { return Math.Max(0, (int)orientation - 1) % 4; }

        internal static PixOrientation Turn(PixOrientation orientation, int turns)
        {
            int o = Math.Max(0, (int)orientation - 1);
            return (PixOrientation)(o / 4 * 4 + (o + turns) % 4 + 1);
        }

        internal void Fill(Color color, RectangleF r, bool ellipse = false)
        {
            if (color.A == 0) return;
            using (var brush = new SolidBrush(color))
            {
                if (ellipse) g.FillEllipse(brush, r); else g.FillRectangle(brush, r);
            }
        }

        private static Pen Pen(ItemLine line)
        {
            return new Pen(line.Color, line.Width) { DashStyle = line.DashStyle == DashStyle.Custom ? DashStyle.Solid : line.DashStyle };
        }

        internal void Frame(ItemLine line, RectangleF r, bool ellipse = false)
        {
            if (line == null || !line.Visible) return;
            using (var pen = Pen(line))
            {
                if (ellipse) g.DrawEllipse(pen, r); else g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
            }
        }

        internal void Lines(ItemLine line, Color fill, PointF[] points, bool closed)
        {
            if (points.Length < 2) return;
            if (closed && fill.A > 0) using (var brush = new SolidBrush(fill)) g.FillPolygon(brush, points);
            if (line == null || !line.Visible) return;
            using (var pen = Pen(line))
            {
                if (closed) g.DrawPolygon(pen, points); else g.DrawLines(pen, points);
            }
        }

        internal void Tip(ItemArrowTip tip, PointF at, PointF from)
        {
            if (tip == null || !tip.Visible || tip.Length <= 0) return;
            double a = Math.Atan2(from.Y - at.Y, from.X - at.X), s = tip.Angle * Math.PI / 180;
            Func<double, PointF> side = d => new PointF(at.X + (float)(tip.Length * Math.Cos(a + d)), at.Y + (float)(tip.Length * Math.Sin(a + d)));
            var points = new[] { side(s), at, side(-s) };
            if (tip.Closed && tip.FillColor.A > 0) using (var brush = new SolidBrush(tip.FillColor)) g.FillPolygon(brush, points);
            using (var pen = new Pen(tip.FrameColor, tip.FrameWidth))
            {
                if (tip.Closed) g.DrawPolygon(pen, points); else g.DrawLines(pen, points);
            }
        }

        /// <summary>Every pixel under the rectangle keeps, per channel, the darker of itself and the colour.</summary>
        internal void Highlight(Color color, RectangleF r)
        {
            if (color.A == 0) return;
            var corners = new[] { r.Location, new PointF(r.Right, r.Bottom) };
            using (var m = g.Transform) m.TransformPoints(corners);
            var area = Rectangle.Intersect(Rectangle.FromLTRB((int)Math.Min(corners[0].X, corners[1].X), (int)Math.Min(corners[0].Y, corners[1].Y),
                (int)Math.Ceiling(Math.Max(corners[0].X, corners[1].X)), (int)Math.Ceiling(Math.Max(corners[0].Y, corners[1].Y))), new Rectangle(Point.Empty, bitmap.Size));
            if (area.Width <= 0 || area.Height <= 0) return;
            g.Flush();
            var data = bitmap.LockBits(area, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            var row = new byte[area.Width * 3];
            byte[] ink = { color.B, color.G, color.R };
            for (int y = 0; y < area.Height; y++)
            {
                IntPtr at = data.Scan0 + y * data.Stride;
                Marshal.Copy(at, row, 0, row.Length);
                for (int i = 0; i < row.Length; i++) row[i] = Math.Min(row[i], ink[i % 3]);
                Marshal.Copy(row, 0, at, row.Length);
            }
            bitmap.UnlockBits(data);
        }

        /// <summary>Runs <paramref name="draw"/> with the rectangle turned about its centre as the orientation says.</summary>
        private void Turned(RectangleF r, PixOrientation orientation, Action<RectangleF> draw)
        {
            int q = Quarter(orientation);
            var state = g.Save();
            g.TranslateTransform(r.X + r.Width / 2, r.Y + r.Height / 2);
            g.RotateTransform(90 * q);
            float w = q % 2 == 0 ? r.Width : r.Height, h = q % 2 == 0 ? r.Height : r.Width;
            draw(new RectangleF(-w / 2, -h / 2, w, h));
            g.Restore(state);
        }

        private Font Font(FontInfo font)
        {
            return new Font(string.IsNullOrEmpty(font.Name) ? "Arial" : font.Name, Math.Max(1, font.Size * dpi / 72), font.Style, GraphicsUnit.Pixel);
        }

        internal void Write(ItemText text, RectangleF r)
        {
            if (text == null || string.IsNullOrEmpty(text.Text)) return;
            Turned(r, text.Orientation, b =>
            {
                float scale = text.FontInfo.WidthScale > 0 ? text.FontInfo.WidthScale : 1;
                g.ScaleTransform(scale, 1);
                var align = text.HorizontalAlignment == HorizontalAlignment.Right ? StringAlignment.Far
                    : text.HorizontalAlignment == HorizontalAlignment.Center ? StringAlignment.Center : StringAlignment.Near;
                using (var font = Font(text.FontInfo))
                using (var brush = new SolidBrush(text.Color))
                using (var format = new StringFormat { Alignment = align, LineAlignment = (StringAlignment)text.VerticalAlignment })
                    g.DrawString(text.Text, font, brush, new RectangleF(b.X / scale, b.Y, b.Width / scale, b.Height), format);
            });
        }

        /// <summary>The caption text in a box of its own size, anchored inside the item's bounds as seen turned by ReferenceOrientation.</summary>
        internal void Caption(ItemCaption caption, RectangleF bounds)
        {
            if (caption == null || !caption.Visible || string.IsNullOrEmpty(caption.Text?.Text)) return;
            Turned(bounds, caption.ReferenceOrientation, r =>
            {
                SizeF size;
                using (var font = Font(caption.Text.FontInfo)) size = g.MeasureString(caption.Text.Text, font);
                if (Quarter(caption.Text.Orientation) % 2 == 1) size = new SizeF(size.Height, size.Width);
                float x = caption.HorizontalAnchor == HorizontalAlignment.Left ? r.X
                    : caption.HorizontalAnchor == HorizontalAlignment.Right ? r.Right - size.Width : r.X + (r.Width - size.Width) / 2;
                float y = caption.VerticalAnchor == VerticalAlignment.Top ? r.Y
                    : caption.VerticalAnchor == VerticalAlignment.Bottom ? r.Bottom - size.Height : r.Y + (r.Height - size.Height) / 2;
                var box = new RectangleF(x + caption.Offset.X, y + caption.Offset.Y, size.Width, size.Height);
                Fill(caption.BackColor, box);
                Write(caption.Text, box);
            });
        }

        /// <summary>The image stretched over the rectangle; with UseDropout the dropout colour stays transparent.</summary>
        internal void Picture(ItemImage image, RectangleF r)
        {
            if (image?.Image == null) return;
            Turned(r, image.Orientation, b =>
            {
                using (var attributes = new ImageAttributes())
                {
                    if (image.UseDropout) attributes.SetColorKey(image.DropoutColor, image.DropoutColor);
                    g.DrawImage(image.Image, Rectangle.Round(b), 0, 0, image.Image.Width, image.Image.Height, GraphicsUnit.Pixel, attributes);
                }
            });
        }
    }
}
