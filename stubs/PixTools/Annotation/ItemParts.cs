// Stand-in for the imaging SDK's annotation model (PixTools.Annotation): the parts an item is made of.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using HorizontalAlignment = System.Windows.Forms.HorizontalAlignment;
using VerticalAlignment = System.Windows.Forms.VisualStyles.VerticalAlignment;

namespace PixTools.Annotation
{
    /// <summary>Font of an item text; Size is in points, WidthScale stretches the glyphs horizontally.</summary>
    public class FontInfo
    {
        public FontInfo(string name, float size, FontStyle style) { Name = name; Size = size; Style = style; }
        public string Name { get; set; }
        public float Size { get; set; }
        public FontStyle Style { get; set; }
        public float WidthScale { get; set; } = 1;
    }

    public class ItemText
    {
        public ItemText() : this("") { }
        public ItemText(string text) { Text = text; }
        public string Text { get; set; }
        public Color Color { get; set; } = Color.Black;
        /// <summary>Orientation90 turns the text 90 degrees clockwise.</summary>
        public PixOrientation Orientation { get; set; } = PixOrientation.Orientation0;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Top;
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Left;
        public FontInfo FontInfo { get; set; } = new FontInfo("Arial", 12, FontStyle.Regular);
    }

    /// <summary>A label anchored to the item's bounds, moved by Offset.</summary>
    public class ItemCaption
    {
        public ItemCaption() : this("") { }
        public ItemCaption(string text) { Text = new ItemText(text); }
        public ItemText Text { get; set; }
        public Color BackColor { get; set; } = Color.Transparent;
        public bool Relative { get; set; }
        public bool Visible { get; set; } = true;
        public HorizontalAlignment HorizontalAnchor { get; set; } = HorizontalAlignment.Left;
        public VerticalAlignment VerticalAnchor { get; set; } = VerticalAlignment.Top;
        public PixOrientation ReferenceOrientation { get; set; } = PixOrientation.Orientation0;
        public TransformOptions Options { get; set; }
        public PointF Offset { get; set; }
    }

    public class ItemLine
    {
        public ItemLine(Color color, float width) { Color = color; Width = width; }
        public Color Color { get; set; }
        public bool Visible { get; set; } = true;
        public float Width { get; set; }
        public DashStyle DashStyle { get; set; } = DashStyle.Solid;
    }

    /// <summary>Tip at an end of an arrow: Angle (degrees) between the shaft and each side, Length of the sides.</summary>
    public class ItemArrowTip
    {
        public ItemArrowTip(bool visible) { Visible = visible; }
        public Color FillColor { get; set; } = Color.Black;
        public Color FrameColor { get; set; } = Color.Black;
        public float FrameWidth { get; set; } = 1;
        public int Angle { get; set; } = 30;
        public float Length { get; set; } = 10;
        public bool Closed { get; set; } = true;
        public bool Visible { get; set; }
    }

    /// <summary>Points in page coordinates.</summary>
    public class ItemPoints
    {
        public List<PointF> Points { get; } = new List<PointF>();
        public bool Closed { get; set; }
    }

    public class ItemImage
    {
        public Image Image { get; set; }
        public bool UseDropout { get; set; }
        public PixOrientation Orientation { get; set; } = PixOrientation.Orientation0;
        public Color DropoutColor { get; set; } = Color.White;
    }
}
