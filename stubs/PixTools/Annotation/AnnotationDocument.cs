// Stand-in for the imaging SDK's annotation model (PixTools.Annotation): the document of a page and its transforms.
using System;
using System.Collections.ObjectModel;
using System.Drawing;

namespace PixTools.Annotation
{
    [Flags]
    public enum MergeAttributes { AnnotationMergeAttribute_text = 1, AnnotationMergeAttribute_graphics = 2 }

    /// <summary>How a caption follows its item when the item is transformed.</summary>
    [Flags]
    public enum TransformOptions { None = 0, Rotate = 1, Scale = 2 }

    /// <summary>Items in drawing order: the last one is in front.</summary>
    public class AnnotationItemCollection : Collection<AnnotationItem>
    {
        public void BringToFront(AnnotationItem item)
        {
            if (Remove(item)) Add(item);
        }
    }

    /// <summary>Turns a page by the orientation (clockwise, as PixOrientation says), then scales it by to/from.</summary>
    public class AnnotationTransform
    {
        public AnnotationTransform(PixOrientation orientation, PointF from, PointF to, Size imageSize)
        {
            Turns = Canvas.Quarter(orientation);
            ScaleX = from.X == 0 ? 1 : to.X / from.X;
            ScaleY = from.Y == 0 ? 1 : to.Y / from.Y;
            ImageSize = imageSize;
        }

        internal int Turns { get; }
        internal float ScaleX { get; }
        internal float ScaleY { get; }
        internal Size ImageSize { get; }
    }

    /// <summary>The annotations of one page; coordinates are pixels of a page of ReferencedImageSize at ReferencedDpi.</summary>
    public class AnnotationDocument : IDisposable
    {
        public AnnotationItemCollection Items { get; } = new AnnotationItemCollection();
        public PointF ReferencedDpi { get; set; }
        public Size ReferencedImageSize { get; set; }

        /// <summary>Moves every item as the page (of the transform's size, else ReferencedImageSize) turns and scales.</summary>
        public void Transform(AnnotationTransform transform)
        {
            SizeF page = transform.ImageSize.IsEmpty ? ReferencedImageSize : transform.ImageSize;
            int turns = transform.Turns;
            foreach (var item in Items)
            {
                item.Turn(turns, page, transform.ScaleX, transform.ScaleY);
                if (item.Caption != null) item.Caption.ReferenceOrientation = Canvas.Turn(item.Caption.ReferenceOrientation, turns);
                PointF a = Turn(item.Bounds.Location, turns, page), b = Turn(new PointF(item.Bounds.Right, item.Bounds.Bottom), turns, page);
                item.Bounds = RectangleF.FromLTRB(Math.Min(a.X, b.X) * transform.ScaleX, Math.Min(a.Y, b.Y) * transform.ScaleY,
                    Math.Max(a.X, b.X) * transform.ScaleX, Math.Max(a.Y, b.Y) * transform.ScaleY);
            }
            if (turns % 2 == 1)
            {
                ReferencedDpi = new PointF(ReferencedDpi.Y, ReferencedDpi.X);
                page = new SizeF(page.Height, page.Width);
            }
            if (!ReferencedImageSize.IsEmpty) ReferencedImageSize = Size.Round(new SizeF(page.Width * transform.ScaleX, page.Height * transform.ScaleY));
        }

        /// <summary>Where a point of a page lands when the page turns clockwise by quarter turns.</summary>
        internal static PointF Turn(PointF point, int turns, SizeF page)
        {
            for (int i = 0; i < turns; i++)
            {
                point = new PointF(page.Height - point.Y, point.X);
                page = new SizeF(page.Height, page.Width);
            }
            return point;
        }

        public AnnotationDocument Clone() { return AnnotationXml.ReadDocument(AnnotationXml.WriteDocument(this, 0)); }

        /// <summary>Releases the items' images and empties the document.</summary>
        public void Dispose()
        {
            foreach (var item in Items) (item as ImageAnnotation)?.Image?.Image?.Dispose();
            Items.Clear();
        }

        internal void Draw(Canvas canvas)
        {
            foreach (var item in Items) item.Draw(canvas);
        }
    }
}
