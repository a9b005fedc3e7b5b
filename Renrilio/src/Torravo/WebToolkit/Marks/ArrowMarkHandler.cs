/*
 * Extends the polyline handler for arrow annotations. The inherited polyline hooks gather line and
 * point data, and the arrow-head and arrow-tail blocks set the two tips. OnFinish copies the
 * collected line and points onto the arrow annotation.
 */
using System.Windows;
using System.Windows.Media;
using PixTools.Annotation;

namespace Renrilio.Torravo.WebToolkit.Marks
{
    internal class ArrowMarkHandler : PolylineMarkHandler
    {
        PixTools.Annotation.ArrowAnnotation _annotation;

        public override void OnStart(object values)
        {
            base.OnStart(values);
            // The annotation must be an ArrowAnnotation; with the as cast, any other type leaves
            // this field null.
            _annotation = Annotation as PixTools.Annotation.ArrowAnnotation;
        }

        public override void OnFinish()
        {
            base.OnFinish();
            // Runs after base.OnFinish has stored the caption, writing back the Line and Points
            // that the polyline hooks edited.
            _annotation.Line = Line;
            _annotation.Points = Points;
        }

        public override void OnPTImageArrowHead(object values)
        {
            TipHelper(_annotation.HeadTip, values);
        }

        public override void OnPTImageArrowTail(object values)
        {
            TipHelper(_annotation.TailTip, values);
        }

        /// <summary>
        /// PX and PT arrow blocks are handled alike by forwarding to the PT hooks.
        /// </summary>
        public override void OnPXImageArrowHead(object values)
        {
            OnPTImageArrowHead(values);
        }

        public override void OnPXImageArrowTail(object values)
        {
            OnPTImageArrowTail(values);
        }

        private void TipHelper(ItemArrowTip tip, object values)
        {
            // The payload is an array read by position: type, fill color, line color, line width,
            // length, angle, with both colors as WPF Color values.
            object[] vals = (object[])values;

            int index = 0;
            int type = (int)vals[index++];
            Color fill = (Color)vals[index++];
            Color line = (Color)vals[index++];
            int lineWidth = (int)vals[index++];
            int length = (int)vals[index++];
            int angle = (int)vals[index++];
            
            // The MarkSpec says there are 7 types of arrow heads
            // 0 - none
            // 1 - solid head
            // 2 - open head
            // 3 - solid ring
            // 4 - open ring 
            // 5 - solid ball
            // 6 - open ball
            // ASv4.0 Tip type: None, Arrow, ArrowFilled, Dot, Circle, Bail, Diamond, Rectangle, Square
            tip.Visible = type > 0 && type <= 3 ? true : false;

            // Types 1 to 3 make the tip visible and other types hide it; only type 1 sets Closed
            // to false. Type 2, for example, gives a visible closed tip with both colors kept as
            // sent.
            tip.Closed = type == 1 ? false : true;

            // Types 1 and 3 get a fully transparent fill and type 0 a transparent frame; Color is
            // a value type, so only these local copies change.
            if((type == 1) || (type == 3))
            {
                if(fill.A != 0)
                {
                    fill.A = 0;
                }
                
            }

            tip.FillColor = MediaColorToDrawingColor(fill);

            if((type == 0))
            {
                if (line.A != 0)
                {
                    line.A = 0;
                }
            }

            tip.FrameColor = MediaColorToDrawingColor(line);

            tip.FrameWidth = lineWidth;

            // A zero length or angle keeps the tip's current value.
            if (length != 0)
            {
                tip.Length = length;
            }

            if (angle != 0)
            {
                tip.Angle = angle;
            }
        }
    }
}
