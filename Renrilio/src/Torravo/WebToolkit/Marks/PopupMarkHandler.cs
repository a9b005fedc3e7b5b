/*
 * Handles popup marks by editing a cached reference to the popup annotation's text item. OnStart
 * fetches it, and the text, orientation, font and justification hooks change it. OnFinish assigns
 * it back before the base stores the caption.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using PixTools.Annotation;

namespace Renrilio.Torravo.WebToolkit.Marks
{
    internal class PopupMarkHandler : AnnotationMarkHandlerBase
    {
        private PixTools.Annotation.PopupAnnotation _annotation;
        private PixTools.Annotation.ItemText _text;

        public override void OnStart(object values)
        {
            base.OnStart(values);
            _annotation = (PixTools.Annotation.PopupAnnotation)Annotation;
            _text = _annotation.Text;
        }

        public override void OnFinish()
        {
            // The text item is assigned back before base.OnFinish stores the caption; an exception
            // from an earlier hook skips both.
            _annotation.Text = _text;
            base.OnFinish();
        }

        public override void OnPXNoFrame(object values)
        {
            bool noFrame = (bool)values;
        }

        public override void OnOIText(object values)
        {
            // The payload is an array of an integer orientation code and the text; a non-string
            // text entry becomes null.
            object[] vals = (object[])values;

            int orientation = (int)vals[0];
            var text = vals[1] as string;

            _text.Orientation = GetPixOrientation(orientation);
            _text.Text = text;
        }

        public override void OnPXTextOrientation(object values)
        {
            object[] vals = (object[])values;
            int orientation = (int)vals[0];

            // Only the second array entry selects the orientation; unlike GetPixOrientation, a
            // code outside 1-8 leaves the current orientation unchanged instead of resetting it to
            // Orientation0.
            switch ((int)vals[1])
            {
                case 1: // rotate 0
                    _text.Orientation = PixTools.PixOrientation.Orientation0;
                    break;
                case 2: // rotate 90
                    _text.Orientation = PixTools.PixOrientation.Orientation90;
                    break;
                case 3: // rotate 180
                    _text.Orientation = PixTools.PixOrientation.Orientation180;
                    break;
                case 4: // rotate 270
                    _text.Orientation = PixTools.PixOrientation.Orientation270;
                    break;
                case 5: // antialias orientation 0
                    _text.Orientation = PixTools.PixOrientation.AntialiasOrientation0;
                    break;
                case 6: // antialias orientation 90
                    _text.Orientation = PixTools.PixOrientation.AntialiasOrientation90;
                    break;
                case 7: // antialias orientation 180
                    _text.Orientation = PixTools.PixOrientation.AntialiasOrientation180;
                    break;
                case 8: // antialias orientation 270
                    _text.Orientation = PixTools.PixOrientation.AntialiasOrientation270;
                    break;
            }
        }

        public override void OnPXFont(object values)
        {
            var font = (Renrilio.InputAccel.CoreUI.MarkLogFont)values;
            var fontInfo = _text.FontInfo;
            fontInfo.Name = font.FaceName;
            // The mark font's Height is copied as the size without conversion.
            fontInfo.Size = (float)font.Height;
            // The flag values match System.Drawing.FontStyle (Italic 2, Underline 4, Strikeout 8),
            // and a weight of 600 or more adds Bold (1); weight 700 with italics gives 3, Bold |
            // Italic.
            int style = (font.Italic != 0 ? 2 : 0) |
                        (font.Underline != 0 ? 4 : 0) |
                        (font.Strikeout != 0 ? 8 : 0);

            int weight = font.Weight < 600 ? 0 : 1;

            fontInfo.Style = (System.Drawing.FontStyle)(style | weight);

            _text.FontInfo = fontInfo;
        }

        /// <summary>
        /// Overridden as a no-op so ascent blocks are ignored instead of reaching the base's
        /// NotImplementedException.
        /// </summary>
        public override void OnPXTextAscent(object values)
        {
        }

        public override void OnPXTextJustification(object values)
        {
            // The payload here is an array whose first entry is the code: 0 left, 1 right, 2
            // center; other codes leave the alignment as it was.
            object[] vals = (object[])values;
            switch ((int)vals[0])
            {
                case 0:
                    _text.HorizontalAlignment = System.Windows.Forms.HorizontalAlignment.Left;
                    break;
                case 1:
                    _text.HorizontalAlignment = System.Windows.Forms.HorizontalAlignment.Right;
                    break;
                case 2:
                    _text.HorizontalAlignment = System.Windows.Forms.HorizontalAlignment.Center;
                    break;
            }
        }
    }
}
