/*
 * Turns annotation settings, read from JSON by DataContractJsonSerializer, into PixTools
 * annotation objects and checks each value along the way. ToAnnotationSettings parses the JSON.
 * ToAnnotationItem then picks a builder by the type name, ignoring case. Each builder fills
 * position, size, colour and metadata through SetCommonProperties, and its type-specific parts
 * through the Get...Properties helpers. Every range or presence check goes through
 * ValidateSetting, whose FailIf/OkIf validators return an empty string to pass or a message that
 * is thrown as a plain Exception, so the first bad value aborts the whole conversion. Several
 * steps write normalized values back into the settings objects, so later conversions of the same
 * settings see those values.
 */
using PixTools;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization.Json;
using System.IO;
using PixTools.Annotation;
using PA = PixTools.Annotation;
using System.Text;
using WF = System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Renrilio.Torravo.WebToolkit.Annotations
{
  /// <summary>
  /// Holds no state beyond its two lookup tables, which are never modified, so one instance can
  /// convert any number of settings.
  /// </summary>
  internal class AnnotationSettingsConverter
  {
    /// <summary>
    /// Keys for _annotationErrorString; the FailIf and OkIf overloads that take this enum look up
    /// their message text through it.
    /// </summary>
    private enum AnnotationError {
        InvalidValue,
        InvalidOrientation,
        RequiredHeight,
        RequiredPoints,
        RequiredText,
        RequiredWidth,
        InvalidArrowValue,
        InvalidBoxValue,
        InvalidHighlightValue,
        InvalidImageValue,
        InvalidLineValue,
        InvalidPopupValue,
        InvalidRedactValue,
        InvalidTextValue,
        InvalidEllipseValue,
        InvalidPolylineValue,
        InvalidFreehandValue,
        InvalidStampValue,
        InvalidCommentValue,
        InvalidCaptionValue,
        InvalidFontValue,
    };
    /// <summary>
    /// Every enum member has an entry here, so the indexer lookups in FailIf and OkIf always find a
    /// message.
    /// </summary>
    private Dictionary<AnnotationError, string> _annotationErrorString = new Dictionary<AnnotationError, string>
    {
        { AnnotationError.InvalidValue            , "Invalid value in annotation settings." },
        { AnnotationError.InvalidOrientation      , "Annotation orientation is not a valid value." },
        { AnnotationError.RequiredHeight          , "Annotation height is invalid or not defined." },
        { AnnotationError.RequiredPoints          , "Points are required for line annotation types: Arrow, Freehand, Line, and Polyline." },
        { AnnotationError.RequiredText            , "Text is required for text annotation types: Text, Comment, and caption" },
        { AnnotationError.RequiredWidth           , "Annotation width is invalid or not defined." },
        { AnnotationError.InvalidArrowValue       , "Invalid value in arrow annotation settings." },
        { AnnotationError.InvalidBoxValue         , "Invalid value in box annotation settings." },
        { AnnotationError.InvalidHighlightValue   , "Invalid value in highlight annotation settings." },
        { AnnotationError.InvalidImageValue       , "Invalid value in image annotation settings." },
        { AnnotationError.InvalidLineValue        , "Invalid value in line annotation settings." },
        { AnnotationError.InvalidPopupValue       , "Invalid value in popup annotation settings." },
        { AnnotationError.InvalidRedactValue      , "Invalid value in redact annotation settings." },
        { AnnotationError.InvalidTextValue        , "Invalid value in text annotation settings." },
        { AnnotationError.InvalidEllipseValue     , "Invalid value in ellipse annotation settings." },
        { AnnotationError.InvalidPolylineValue    , "Invalid value in polyline annotation settings." },
        { AnnotationError.InvalidFreehandValue    , "Invalid value in freehand annotation settings." },
        { AnnotationError.InvalidStampValue       , "Invalid value in stamp annotation settings." },
        { AnnotationError.InvalidCommentValue     , "Invalid value in comment annotation settings." },
        { AnnotationError.InvalidCaptionValue     , "Invalid value in annotation caption settings." },
        { AnnotationError.InvalidFontValue        , "Invalid value in annotation font settings." },
    };

    /// <summary>
    /// Case-insensitive, so "arrow" and "ARROW" both match. A name that is absent here, "Caption"
    /// included, makes ToAnnotationItem return null.
    /// </summary>
    private Dictionary<string, AnnotationTypeKey> _knownTypes = new Dictionary<string, AnnotationTypeKey>(StringComparer.OrdinalIgnoreCase)
    {
      { "Arrow"    , AnnotationTypeKey.Arrow },
      { "Box"      , AnnotationTypeKey.Box },
      { "Highlight", AnnotationTypeKey.Highlight },
      { "Image"    , AnnotationTypeKey.Image },
      { "Line"     , AnnotationTypeKey.Line },
      { "Popup"    , AnnotationTypeKey.Popup },
      { "Redact"   , AnnotationTypeKey.Redact },
      { "Text"     , AnnotationTypeKey.Text },
      { "Ellipse"  , AnnotationTypeKey.Ellipse },
      { "Polyline" , AnnotationTypeKey.Polyline },
      { "Freehand" , AnnotationTypeKey.Freehand },
      { "Stamp"    , AnnotationTypeKey.Stamp },
      { "Comment"  , AnnotationTypeKey.Comment }
    };

    public AnnotationSettingsConverter()
    {
    }
    /// <summary>
    /// Returns null with typeName empty when settings is null, and returns null with typeName set
    /// to the given name when the type is unknown; ValidateAnnotationSettings reports those names.
    /// Validation failures inside a builder are not caught and propagate to the caller.
    /// </summary>
    public AnnotationItem ToAnnotationItem(AnnotationItemSettings settings, out string typeName)
    {
      typeName = string.Empty;
      AnnotationItem annotation = null;
      if (settings != null)
      {
        // Normalizes the date on the settings object itself before any builder runs. A blank,
        // "now" or "auto" value is stored as the current local time in yyyy-MM-dd HH:mm:ss form,
        // and SetCommonProperties later copies that stored string.
        if (settings.Metadata?.Date != null)
        {
          var date = $"{settings.Metadata.Date}";
          if (date == "" || date == "now" || date == "auto")
          {
            date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
          }
          settings.Metadata.Date = date;
        }

        // A missing Type is reported as "null" in the error list; that name is not in _knownTypes,
        // so such an item yields null.
        typeName = settings.Type ?? "null";
        if (_knownTypes.TryGetValue(typeName, out var key))
        {
          switch (key)
          {
            case AnnotationTypeKey.Arrow:
              annotation = ToArrowAnnotation(settings);
              break;
            case AnnotationTypeKey.Highlight:
              annotation = ToHighlightAnnotation(settings);
              break;
            case AnnotationTypeKey.Redact:
              annotation = ToRedactAnnotation(settings);
              break;
            // Comment and Popup share one builder, as do Stamp and Image, so the object that is
            // built does not record which of the two names was used.
            case AnnotationTypeKey.Comment:
              annotation = ToPopupAnnotation(settings);
              break;
            case AnnotationTypeKey.Popup:
              annotation = ToPopupAnnotation(settings);
              break;
            case AnnotationTypeKey.Stamp:
              annotation = ToImageAnnotation(settings);
              break;
            case AnnotationTypeKey.Image:
              annotation = ToImageAnnotation(settings);
              break;
            case AnnotationTypeKey.Text:
              annotation = ToTextAnnotation(settings);
              break;
            case AnnotationTypeKey.Line:
              annotation = ToLineAnnotation(settings);
              break;
            case AnnotationTypeKey.Freehand:
              annotation = ToFreehandAnnotation(settings);
              break;
            case AnnotationTypeKey.Polyline:
              annotation = ToPolylineAnnotation(settings);
              break;
            case AnnotationTypeKey.Box:
              annotation = ToBoxAnnotation(settings);
              break;
          }
          // The caption is attached after the switch so it applies to every type.
          // GetCaptionProperties may rewrite the caption's colours and visibility on the settings.
          if (annotation != null && settings.Caption != null)
          {
            annotation.Caption = GetCaptionProperties(settings);
          }
        }
      }
      return annotation;
    }
    /// <summary>
    /// Malformed JSON makes ReadObject throw. A document that deserializes to null, such as the
    /// literal null, yields settings with an empty annotation array, so callers can iterate without
    /// a null check.
    /// </summary>
    public AnnotationSettings ToAnnotationSettings(string json)
    {
      AnnotationSettings settings = null;
      using(var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
      {
        var ser = new DataContractJsonSerializer(typeof(AnnotationSettings));
        settings = ser.ReadObject(ms) as AnnotationSettings;
      }
      return settings ?? new AnnotationSettings
      {
        Annotations = new AnnotationItemSettings[0] { }
      };
    }
    /// <summary>
    /// Converts every item fully and discards the results, so it also runs every value check; the
    /// first failing check throws its own message before any unknown types are reported. Unknown
    /// names are gathered into a comma-separated list: items "Circle" and "Star" give "Invalid
    /// annotation type(s): Circle, Star.". Because conversion mutates the settings, a later
    /// ToAnnotationItem call sees the normalized dates and colours.
    /// </summary>
    public void ValidateAnnotationSettings(AnnotationSettings settings)
    {
      var invalidTypes = "";
      if (settings != null && settings.Annotations != null && settings.Annotations.Length > 0)
      {
        foreach (var item in settings.Annotations)
        {
          var annotation = ToAnnotationItem(item, out var type);
          if(annotation == null)
          {
            // Adds the separator only between names, never before the first one.
            if(!string.IsNullOrEmpty(invalidTypes))
            {
              invalidTypes += ", ";
            }
            invalidTypes += type;
          }
        }
      }
      if (!string.IsNullOrWhiteSpace(invalidTypes))
      {
        throw new Exception($"Invalid annotation type(s): {invalidTypes}.");
      }
    }
    /// <summary>
    /// Box always sets Border, whereas Text and Highlight set it only when supplied, so a missing
    /// border gets GetLineProperties' default of a black line of width 1.0.
    /// </summary>
    private AnnotationItem ToBoxAnnotation(AnnotationItemSettings settings)
    {
      var annotation = new BoxAnnotation();
      SetCommonProperties(annotation, settings);
      annotation.Border = GetLineProperties(settings.Border);
      return annotation;
    }
    /// <summary>
    /// Accepts only strings that start with "data:image" or "image" and contain "base64," after
    /// some prefix. For "data:image/png;base64,&lt;data&gt;", only the part after "base64," is
    /// decoded. Any other string returns the image that was passed in, unchanged. Bad base64 makes
    /// Convert throw FormatException.
    /// </summary>
    private Image Base64ToImage(string imageBase64, Image image)
    {
      if (!string.IsNullOrWhiteSpace(imageBase64))
      {
        if (imageBase64.StartsWith("data:image") || imageBase64.StartsWith("image"))
        {
          var base64Index = imageBase64.IndexOf("base64,");
          if (base64Index > 0)
          {
            var base64 = imageBase64.Substring(base64Index + "base64,".Length);
            var imageData = Convert.FromBase64String(base64);
            // The stream is not disposed, because GDI+ keeps reading from it for as long as the
            // returned Image is alive.
            var ms = new MemoryStream(imageData, 0, imageData.Length);
            ms.Write(imageData, 0, imageData.Length);
            image = Image.FromStream(ms);
          }
        }
      }

      return image;
    }
    /// <summary>
    /// Samples only the first pixel of the locked data. The image is saved as BMP and reloaded
    /// first, so any source image can be locked as 32-bit ARGB.
    /// </summary>
    private static Color GetDropoutColorFromImage(Image image)
    {
      using (var ms = new MemoryStream())
      {
        image.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
        using (var bmp = new Bitmap(ms))
        {
          var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
          var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
          var pixelColor = new byte[4];
          Marshal.Copy(data.Scan0, pixelColor, 0, 4);
          bmp.UnlockBits(data);
          // The bitmap is locked as 32-bit ARGB whatever its own format, so the four bytes are read in
          // blue, green, red, alpha order; they are reversed into Color.FromArgb's alpha, red, green,
          // blue arguments.
          return Color.FromArgb(pixelColor[3], pixelColor[2], pixelColor[1], pixelColor[0]);
        }
      }
    }
    /// <summary>
    /// Does nothing when no base64 image is given, leaving the item's existing image, dropout flag,
    /// orientation and colour as they are. Orientation must be 1..8. A DropoutColor of "automatic",
    /// in any case, samples the decoded image instead of naming a colour.
    /// </summary>
    private ItemImage GetImageProperties(ItemImage itemImage, ImageAnnotationSettings settings)
    {
      if (!string.IsNullOrWhiteSpace(settings?.ImageBase64))
      {
        itemImage.Image = Base64ToImage(settings.ImageBase64, itemImage.Image);
        itemImage.UseDropout = settings.UseDropout;
        itemImage.Orientation = (PixTools.PixOrientation)ValidateSetting<int>(settings.Orientation, v => 
          OkIf(v >= 1 && v <= 8, $"Image.Orientation ({v}) is out of range: 1..8"));
        if (string.Equals(settings.DropoutColor, "automatic", StringComparison.InvariantCultureIgnoreCase))
        {
          itemImage.DropoutColor = GetDropoutColorFromImage(itemImage.Image);
        }
        else
        {
          itemImage.DropoutColor = ColorHelper.FromName(settings.DropoutColor);
        }
      }
      return itemImage;
    }
    private AnnotationItem ToImageAnnotation(AnnotationItemSettings settings)
    {
      var annotation = new ImageAnnotation();
      // A blank or "transparent" back colour is replaced on the settings object before
      // SetCommonProperties reads it, so an image annotation always gets an explicit BackColor.
      if ((string.IsNullOrWhiteSpace(settings.BackColor) || settings.BackColor == "transparent"))
      {
        settings.BackColor = "01ffffff"; 
      }
      SetCommonProperties(annotation, settings);
      annotation.Image = GetImageProperties(annotation.Image, settings.Image);
      return annotation;
    }
    /// <summary>
    /// GetTextProperties throws unless non-empty text is present. A border is applied only when
    /// supplied; otherwise the annotation keeps the border it was constructed with.
    /// </summary>
    private AnnotationItem ToTextAnnotation(AnnotationItemSettings settings)
    {
      var annotation = new TextAnnotation();
      SetCommonProperties(annotation, settings);
      annotation.Text = GetTextProperties(settings);
      if (settings.Border != null)
      {
        annotation.Border = GetLineProperties(settings.Border);
      }
      return annotation;
    }
    /// <summary>
    /// Popup needs text. The image part is optional and stays as constructed when no base64 data is
    /// given.
    /// </summary>
    private AnnotationItem ToPopupAnnotation(AnnotationItemSettings settings)
    {
      ValidateSetting(settings.Text, v =>
        FailIf(v == null, AnnotationError.RequiredText));

      var annotation = new PopupAnnotation();

      SetCommonProperties(annotation, settings);
      annotation.Text = GetTextProperties(settings);
      annotation.Image = GetImageProperties(annotation.Image, settings.Image);
      return annotation;
    }
    /// <summary>
    /// A missing tip or line falls back to the helpers' defaults. Points are mandatory and throw
    /// RequiredPoints when missing.
    /// </summary>
    private AnnotationItem ToArrowAnnotation(AnnotationItemSettings settings)
    {
      var annotation = new ArrowAnnotation();
      annotation.HeadTip = GetArrowTipProperties(settings.HeadTip);
      annotation.TailTip = GetArrowTipProperties(settings.TailTip);
      annotation.Line = GetLineProperties(settings.Line);
      annotation.Points = GetPointsProperties(annotation.Points, settings);
      SetCommonProperties(annotation, settings);
      return annotation;
    }
    private AnnotationItem ToLineAnnotation(AnnotationItemSettings settings)
    {
      return SetCommonLineProperties(settings, new PA.LineAnnotation());
    }
    private AnnotationItem ToPolylineAnnotation(AnnotationItemSettings settings)
    {
      return SetCommonLineProperties(settings, new PA.PolylineAnnotation());
    }
    private AnnotationItem ToFreehandAnnotation(AnnotationItemSettings settings)
    {
      return SetCommonLineProperties(settings, new PA.FreehandAnnotation());
    }
    private AnnotationItem ToHighlightAnnotation(AnnotationItemSettings settings)
    {
      var annotation = new PA.HighlightAnnotation();
      SetCommonProperties(annotation, settings);
      if (settings.Border != null)
      {
        annotation.Border = GetLineProperties(settings.Border);
      }
      return annotation;
    }
    private AnnotationItem ToRedactAnnotation(AnnotationItemSettings settings)
    {
      var annotation = new PA.RedactAnnotation();
      SetCommonProperties(annotation, settings);
      annotation.Border = GetLineProperties(settings.Border);
      return annotation;
    }
    /// <summary>
    /// Line and Freehand annotations are also passed here as PolylineAnnotation, so all three share
    /// this path. Without a Line setting, the annotation keeps the line it was constructed with.
    /// </summary>
    private AnnotationItem SetCommonLineProperties(AnnotationItemSettings settings, PA.PolylineAnnotation annotation)
    {
      if (settings.Line != null)
      {
        annotation.Line = GetLineProperties(settings.Line);
      }
      annotation.Points = GetPointsProperties(annotation.Points, settings);
      SetCommonProperties(annotation, settings);
      return annotation;
    }
    /// <summary>
    /// Replaces the points rather than appending: existing points are cleared before the copy. An
    /// empty list passes; only a missing Points object or a missing inner list throws.
    /// </summary>
    private ItemPoints GetPointsProperties(ItemPoints points, AnnotationItemSettings settings)
    {
      ValidateSetting(settings.Points, v =>
        FailIf(v == null, AnnotationError.RequiredPoints));
      ValidateSetting(settings.Points.Points, v =>
        FailIf(v == null, AnnotationError.RequiredPoints));
      points.Points.Clear();
      foreach (var p in settings.Points.Points)
      {
        points.Points.Add(new PointF(p.X, p.Y));
      }
      return points;
    }
    /// <summary>
    /// Used for top-level Text and Popup items. Its range checks build messages that name the field
    /// and value; for example, HorizontalAlignment 3 throws "Text.HorizontalAlignment (3) is out of
    /// range: 0..2". FontInfo is optional.
    /// </summary>
    private ItemText GetTextProperties(AnnotationItemSettings settings)
    {
      ValidateSetting(settings.Text, v =>
        FailIf(v == null, AnnotationError.RequiredText));
      var itemText = new ItemText(ValidateSetting(settings.Text.Text, v =>
        FailIf(string.IsNullOrEmpty(v), AnnotationError.RequiredText)));
      itemText.Color = ColorHelper.FromName(settings.Text.Color);
      itemText.Orientation = (PixTools.PixOrientation)ValidateSetting<int>(settings.Text.Orientation, v =>
        OkIf(v >= 1 && v <= 8, 
          $"Text.Orientation ({v}) is out of range: 1..8"));
      itemText.VerticalAlignment = (WF.VisualStyles.VerticalAlignment)ValidateSetting<int>(settings.Text.VerticalAlignment, v =>
        FailIf(v < 0 || v > 2, $"Text.VerticalAlignment ({v}) is out of range: 0..2"));
      itemText.HorizontalAlignment = (WF.HorizontalAlignment)ValidateSetting<int>(settings.Text.HorizontalAlignment, v =>
        FailIf(v < 0 || v > 2, $"Text.HorizontalAlignment ({v}) is out of range: 0..2"));
      if (settings.Text.FontInfo != null)
      {
        itemText.FontInfo = GetFontInfo(settings.Text.FontInfo);
      }

      return itemText;
    }
    /// <summary>
    /// Overload for caption text. It checks the same ranges as the item overload, but orientation
    /// and both alignments fail with the generic InvalidOrientation message.
    /// </summary>
    private ItemText GetTextProperties(TextAnnotationSettings settings)
    {
      ValidateSetting(settings, v =>
        FailIf(v == null, AnnotationError.RequiredText));
      var itemText = new ItemText(ValidateSetting(settings.Text, v => 
        FailIf(string.IsNullOrEmpty(v), AnnotationError.RequiredText)));
      itemText.Color = ColorHelper.FromName(settings.Color);
      itemText.Orientation = (PixTools.PixOrientation)ValidateSetting<int>(settings.Orientation, v =>
        OkIf(v >= 1 && v <= 8, AnnotationError.InvalidOrientation ));
      itemText.VerticalAlignment = (WF.VisualStyles.VerticalAlignment)ValidateSetting<int>(settings.VerticalAlignment, v =>
        OkIf(v >= 0 && v <= 2, AnnotationError.InvalidOrientation));
      itemText.HorizontalAlignment = (WF.HorizontalAlignment)ValidateSetting<int>(settings.HorizontalAlignment, v =>
        OkIf(v >= 0 && v <= 2, AnnotationError.InvalidOrientation));
      if (settings.FontInfo != null)
      {
        itemText.FontInfo = GetFontInfo(settings.FontInfo);
      }
      
      return itemText;
    }
    /// <summary>
    /// Returns an empty ItemCaption when the settings carry no caption; ToAnnotationItem calls this
    /// only when a caption exists.
    /// </summary>
    private ItemCaption GetCaptionProperties(AnnotationItemSettings settings)
    {
      var caption = new ItemCaption();
      if (settings.Caption != null)
      {
        ValidateSetting(settings.Caption.Text, v =>
          FailIf(v == null, AnnotationError.RequiredText));

        // A hidden caption that has text is forced visible with fixed text and back colours. These
        // are written into the settings before they are read below, so the caption's text is still
        // carried over.
        if(!settings.Caption.Visible && !string.IsNullOrWhiteSpace(settings.Caption.Text.Text))
        {
          settings.Caption.Text.Color = "ffffffff"; 
          settings.Caption.BackColor = "00ffffff"; 
          settings.Caption.Visible = true; 
        }
        caption.Text = GetTextProperties(settings.Caption.Text);
        caption.BackColor = ColorHelper.FromName(settings.Caption.BackColor);
        caption.Relative = settings.Caption.Relative;
        caption.Visible = settings.Caption.Visible;
        // Anchors and options are cast to their enums and then range-checked as integers, so an
        // undefined number such as 5 for HorizontalAnchor throws InvalidCaptionValue instead of
        // being stored. Options must be 0..3.
        caption.HorizontalAnchor = ValidateSetting((WF.HorizontalAlignment)settings.Caption.HorizontalAnchor, v => 
          OkIf((int)v >= 0 && (int)v <= 2, AnnotationError.InvalidCaptionValue));
        caption.VerticalAnchor = ValidateSetting((WF.VisualStyles.VerticalAlignment)settings.Caption.VerticalAnchor, v =>
          OkIf(v >= WF.VisualStyles.VerticalAlignment.Top && v <= WF.VisualStyles.VerticalAlignment.Bottom, AnnotationError.InvalidCaptionValue));
        caption.ReferenceOrientation = ValidateSetting((PixTools.PixOrientation)settings.Caption.ReferenceOrientation, v =>
          OkIf((int)v >= 1 && (int)v <= 8, AnnotationError.InvalidCaptionValue));
        caption.Options = ValidateSetting((TransformOptions)settings.Caption.Options, v => 
          OkIf((int)v >= 0 && (int)v <= 3, AnnotationError.InvalidCaptionValue));
        // Offset is optional; without it, the caption keeps ItemCaption's default offset.
        if(settings.Caption.Offset != null)
        {
          caption.Offset = new PointF(settings.Caption.Offset.X, settings.Caption.Offset.Y);
        }
      }
      return caption;
    }
    /// <summary>
    /// Name must be non-blank, and Size and WidthScale must be non-zero. Style may combine any of
    /// the four flags Bold 1, Italic 2, Underline 4 and Strikeout 8. For example, 5
    /// (Bold|Underline) passes, while 16 sets a bit outside the mask and throws.
    /// </summary>
    private FontInfo GetFontInfo(FontAnnotationSettings settings)
    {
      return new FontInfo(
        ValidateSetting(settings.Name, v =>
          FailIf(string.IsNullOrWhiteSpace(v), AnnotationError.InvalidFontValue)), 
        ValidateSetting<float>(settings.Size, v => 
          FailIf(v == 0, AnnotationError.InvalidFontValue)), 
        ValidateSetting((FontStyle)settings.Style, v => 
          OkIf((v & ~(FontStyle.Bold | FontStyle.Italic | FontStyle.Underline | FontStyle.Strikeout)) == 0, AnnotationError.InvalidFontValue))
        )
      {
        WidthScale = ValidateSetting<float>(settings.WidthScale, v => 
          FailIf(v == 0, AnnotationError.InvalidFontValue))
      };
    }
    /// <summary>
    /// Null settings give a black line of width 1.0. With settings, the width must be non-zero and
    /// DashStyle must lie between Solid (0) and Custom (5).
    /// </summary>
    private ItemLine GetLineProperties(LineAnnotationSettings settings)
    {
      var line = new ItemLine(Color.Black, 1.0f);
      if (settings != null)
      {
        line.Color = ColorHelper.FromName(settings.Color);
        line.Visible = settings.Visible;
        line.Width = ValidateSetting<float>(settings.Width, v => 
          FailIf(v == 0f, AnnotationError.InvalidLineValue));
        line.DashStyle = ValidateSetting((System.Drawing.Drawing2D.DashStyle)settings.DashStyle, v =>
          OkIf(v >= DashStyle.Solid && v <= DashStyle.Custom, AnnotationError.InvalidLineValue));
      }
      return line;
    }
    /// <summary>
    /// Angle is cast to int before the 1..89 check, so a fractional 89.9 passes as 89 and 0.5 fails
    /// as 0. FrameWidth must be non-zero.
    /// </summary>
    private ItemArrowTip GetArrowTipProperties(ArrowTipAnnotationSettings settings)
    {
      var tip = new ItemArrowTip(false);
      if (settings != null)
      {
        tip.FillColor = ColorHelper.FromName(settings.FillColor);
        tip.FrameColor = ColorHelper.FromName(settings.FrameColor);
        tip.FrameWidth = ValidateSetting<float>(settings.FrameWidth, v => 
          FailIf(v == 0, AnnotationError.InvalidArrowValue));
        tip.Angle = ValidateSetting<int>((int)settings.Angle, v =>
          OkIf(0 < v && v < 90, AnnotationError.InvalidArrowValue));
        tip.Length = settings.Length;
        tip.Closed = settings.Closed;
        tip.Visible = settings.Visible;
      }
      return tip;
    }
    /// <summary>
    /// X, Y, Width and Height are cast to int and must not be negative; a zero width or height
    /// passes.
    /// </summary>
    private void SetCommonProperties(AnnotationItem annotation, AnnotationItemSettings settings)
    {
      annotation.Left = ValidateSetting<int>((int)settings.X, v => 
        FailIf(v < 0, AnnotationError.RequiredWidth));
      annotation.Top = ValidateSetting<int>((int)settings.Y, v => 
        FailIf(v < 0, AnnotationError.RequiredWidth));
      annotation.Width = ValidateSetting<int>((int)settings.Width, v => 
        FailIf(v < 0, AnnotationError.RequiredWidth));
      annotation.Height = ValidateSetting<int>((int)settings.Height, v => 
        FailIf(v < 0, AnnotationError.RequiredHeight));
      annotation.Visible = settings.Visible;

      // A blank back colour leaves the annotation's default in place; ToImageAnnotation relies on
      // this by substituting a value beforehand.
      if (!string.IsNullOrWhiteSpace(settings.BackColor))
      {
        annotation.BackColor = ColorHelper.FromName(settings.BackColor);
      }

      if (settings.Metadata != null)
      {
        // Metadata with neither a user nor a date wipes all persistent user data, not just these
        // two keys. Otherwise each key is set on its own and other entries are kept.
        if (settings.Metadata.User == null && settings.Metadata.Date == null)
        {
          annotation.PersistentUserData.Clear();
        }
        else
        {
          if (!string.IsNullOrWhiteSpace(settings.Metadata.User))
          {
            annotation.PersistentUserData["user"] = settings.Metadata.User;
          }
          if (settings.Metadata.Date != null)
          {
            var date = $"{settings.Metadata.Date}";
            if (date == "" || date == "now" || date == "auto")
            {
              date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }

            annotation.PersistentUserData["date"] = date;
          }

        }
      }
    }
    /// <summary>
    /// Validators for ValidateSetting. Both pairs return an empty string to pass and the message to
    /// fail. FailIf takes the failure condition and OkIf takes the success condition.
    /// </summary>
    private string FailIf(bool failed, string msg)
    {
      if (!failed)
      {
        return string.Empty;
      }

      return msg;
    }
    private string FailIf(bool failed, AnnotationError error)
    {
      return FailIf(failed, _annotationErrorString[error]);
    }
    private string OkIf(bool ok, string msg)
    {
      if (!ok)
      {
        return msg;
      }

      return string.Empty;
    }
    private string OkIf(bool ok, AnnotationError error)
    {
      return OkIf(ok, _annotationErrorString[error]);
    }
    /// <summary>
    /// Returns the value unchanged so a check can wrap an assignment, and a whitespace-only message
    /// counts as passing. A failure throws a plain Exception carrying the message, which nothing in
    /// this class catches.
    /// </summary>
    private T ValidateSetting<T>(T value, Func<T, string> validate)
    {
      var msg = validate(value);
      if (!string.IsNullOrWhiteSpace(msg))
      {
        throw new Exception(msg);
      }
      return value;
    }
  }
}
