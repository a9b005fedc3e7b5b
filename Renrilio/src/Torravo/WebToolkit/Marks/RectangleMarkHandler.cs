/*
 * Handles rectangle marks on a box annotation. Frame, dash and no-frame blocks edit a cached
 * border, and text blocks become a centered caption. OnFinish writes the border back before the
 * base stores the caption.
 */
using System.Drawing.Drawing2D;
using PixTools.Annotation;
using System.Drawing;

namespace Renrilio.Torravo.WebToolkit.Marks
{
    internal class RectangleMarkHandler : AnnotationMarkHandlerBase
    {
        private PixTools.Annotation.BoxAnnotation _annotation;
        private PixTools.Annotation.ItemLine _border;

        public override void OnStart(object values)
        {
            base.OnStart(values);

            _annotation = (PixTools.Annotation.BoxAnnotation)Annotation;
            _border = _annotation.Border;
        }

        public override void OnFinish()
        {
            _annotation.Border = _border;

            base.OnFinish();
        }

        public override void OnOIText(object values)
        {
            object[] vals = (object[])values;

            int orientation = (int)vals[0];
            var text = vals[1] as string;

            // Store the text in an Annotation caption
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Empty or whitespace text creates no caption and keeps the one captured in
                // OnStart; otherwise the new caption replaces it and reaches the annotation in
                // OnFinish.
                ItemCaption caption = new ItemCaption(text);
                caption.Visible = true;
                caption.VerticalAnchor = System.Windows.Forms.VisualStyles.VerticalAlignment.Center;
                caption.ReferenceOrientation = GetPixOrientation(orientation);

                Caption = caption;
            }
        }

        public override void OnPXFrame(object values)
        {
            object[] vals = (object[])values;

            // Unlike the polyline handler, this expects the color at index 0 to already be a
            // System.Drawing.Color.
            _border.Color = (System.Drawing.Color)vals[0];

            var lineWidth = (int)vals[1];

            // A zero or negative width keeps the border's existing width.
            if (lineWidth > 0)
            {
                _border.Width = lineWidth;
            }
        }

        /// <summary>
        /// Values outside 0-3 leave the dash style unchanged.
        /// </summary>
        public override void OnPXFrameDash(object values)
        {
            // 0 = solid, 1 = dashed, 2 = dotted, 3 = dashed and dotted
            switch ((int)values)
            {
                case 0:
                    _border.DashStyle = DashStyle.Solid;
                    break;
                case 1:
                    _border.DashStyle = DashStyle.Dash;
                    break;
                case 2:
                    _border.DashStyle = DashStyle.Dot;
                    break;
                case 3:
                    _border.DashStyle = DashStyle.DashDot;
                    break;
            }
        }

        public override void OnPXNoFrame(object values)
        {
            bool noFrame = (bool)values;
            _border.Visible = !noFrame;
        }
    }
}
