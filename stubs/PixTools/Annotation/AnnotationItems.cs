// Stand-in for the imaging SDK's annotation model (PixTools.Annotation): the items; the class name less "Annotation" is the item type.
using System.Collections.Generic;
using System.Drawing;

namespace PixTools.Annotation
{
    public abstract class AnnotationItem
    {
        public RectangleF Bounds { get; set; }
        public Color BackColor { get; set; } = Color.Transparent;
        public ItemCaption Caption { get; set; } = new ItemCaption();
        public bool Visible { get; set; } = true;
        public int Left { get { return (int)Bounds.X; } set { Bounds = new RectangleF(value, Bounds.Y, Bounds.Width, Bounds.Height); } }
        public int Top { get { return (int)Bounds.Y; } set { Bounds = new RectangleF(Bounds.X, value, Bounds.Width, Bounds.Height); } }
        public int Width { get { return (int)Bounds.Width; } set { Bounds = new RectangleF(Bounds.X, Bounds.Y, value, Bounds.Height); } }
        public int Height { get { return (int)Bounds.Height; } set { Bounds = new RectangleF(Bounds.X, Bounds.Y, Bounds.Width, value); } }
        public PointF Location { get { return Bounds.Location; } }
        public SizeF Size { get { return Bounds.Size; } }
        public IDictionary<string, object> PersistentUserData { get; } = new Dictionary<string, object>();

        /// <summary>A deep copy (parts, points, image and user data).</summary>
        public AnnotationItem Clone() { return AnnotationXml.ReadItem(AnnotationXml.Write(GetType().Name, this)); }

        internal void Draw(Canvas canvas)
        {
            if (!Visible) return;
            Paint(canvas);
            if (canvas.Words) canvas.Caption(Caption, Bounds);
        }

        internal abstract void Paint(Canvas canvas);

        /// <summary>Turns the parts with the page (<paramref name="turns"/> clockwise quarter turns), then scales them.</summary>
        internal virtual void Turn(int turns, SizeF page, float scaleX, float scaleY) { }
    }

    public class BoxAnnotation : AnnotationItem
    {
        public ItemLine Border { get; set; } = new ItemLine(Color.Black, 1);
        internal override void Paint(Canvas canvas)
        {
            if (!canvas.Shapes) return;
            canvas.Fill(BackColor, Bounds);
            canvas.Frame(Border, Bounds);
        }
    }

    public class EllipseAnnotation : BoxAnnotation
    {
        internal override void Paint(Canvas canvas)
        {
            if (!canvas.Shapes) return;
            canvas.Fill(BackColor, Bounds, true);
            canvas.Frame(Border, Bounds, true);
        }
    }

    /// <summary>Marker ink: each pixel keeps the darker of itself and the back colour.</summary>
    public class HighlightAnnotation : BoxAnnotation
    {
        public HighlightAnnotation() { BackColor = Color.Yellow; Border.Visible = false; }
        internal override void Paint(Canvas canvas)
        {
            if (!canvas.Shapes) return;
            canvas.Highlight(BackColor, Bounds);
            canvas.Frame(Border, Bounds);
        }
    }

    /// <summary>Covers its bounds opaquely with the back colour.</summary>
    public class RedactAnnotation : BoxAnnotation
    {
        public RedactAnnotation() { BackColor = Color.Black; Border.Visible = false; }
        internal override void Paint(Canvas canvas)
        {
            if (!canvas.Shapes) return;
            canvas.Fill(Color.FromArgb(255, BackColor), Bounds);
            canvas.Frame(Border, Bounds);
        }
    }

    public class TextAnnotation : AnnotationItem
    {
        public ItemText Text { get; set; } = new ItemText();
        public ItemLine Border { get; set; } = new ItemLine(Color.Black, 1) { Visible = false };
        internal override void Paint(Canvas canvas)
        {
            if (canvas.Shapes)
            {
                canvas.Fill(BackColor, Bounds);
                canvas.Frame(Border, Bounds);
            }
            if (canvas.Words) canvas.Write(Text, Bounds);
        }
        internal override void Turn(int turns, SizeF page, float scaleX, float scaleY) { Text.Orientation = Canvas.Turn(Text.Orientation, turns); }
    }

    public class ImageAnnotation : AnnotationItem
    {
        public ItemImage Image { get; set; } = new ItemImage();
        internal override void Paint(Canvas canvas)
        {
            if (!canvas.Shapes) return;
            canvas.Fill(BackColor, Bounds);
            canvas.Picture(Image, Bounds);
        }
        internal override void Turn(int turns, SizeF page, float scaleX, float scaleY) { Image.Orientation = Canvas.Turn(Image.Orientation, turns); }
    }

    /// <summary>A note: its image is drawn, or its text where it has no image.</summary>
    public class PopupAnnotation : ImageAnnotation
    {
        public ItemText Text { get; set; } = new ItemText();
        internal override void Paint(Canvas canvas)
        {
            base.Paint(canvas);
            if (Image.Image == null && canvas.Words) canvas.Write(Text, Bounds);
        }
        internal override void Turn(int turns, SizeF page, float scaleX, float scaleY)
        {
            base.Turn(turns, page, scaleX, scaleY);
            Text.Orientation = Canvas.Turn(Text.Orientation, turns);
        }
    }

    public class PolylineAnnotation : AnnotationItem
    {
        public ItemLine Line { get; set; } = new ItemLine(Color.Black, 1);
        public ItemPoints Points { get; set; } = new ItemPoints();

        internal override void Paint(Canvas canvas)
        {
            if (canvas.Shapes) canvas.Lines(Line, Points.Closed ? BackColor : Color.Transparent, Points.Points.ToArray(), Points.Closed);
        }

        internal override void Turn(int turns, SizeF page, float scaleX, float scaleY)
        {
            var points = Points.Points;
            for (int i = 0; i < points.Count; i++)
            {
                var p = AnnotationDocument.Turn(points[i], turns, page);
                points[i] = new PointF(p.X * scaleX, p.Y * scaleY);
            }
        }
    }

    public class LineAnnotation : PolylineAnnotation { }

    public class FreehandAnnotation : PolylineAnnotation { }

    /// <summary>The head tip sits on the last point, the tail tip on the first.</summary>
    public class ArrowAnnotation : PolylineAnnotation
    {
        public ItemArrowTip HeadTip { get; set; } = new ItemArrowTip(true);
        public ItemArrowTip TailTip { get; set; } = new ItemArrowTip(false);
        internal override void Paint(Canvas canvas)
        {
            base.Paint(canvas);
            var p = Points.Points;
            if (!canvas.Shapes || p.Count < 2) return;
            canvas.Tip(HeadTip, p[p.Count - 1], p[p.Count - 2]);
            canvas.Tip(TailTip, p[0], p[1]);
        }
    }
}
