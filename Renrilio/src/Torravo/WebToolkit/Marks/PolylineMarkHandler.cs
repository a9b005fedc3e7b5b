/*
 * Handles polyline marks. OnStart caches the annotation's line and points objects, and the frame,
 * dash, closed-line and point-data hooks edit those cached objects. The Line and Points properties
 * expose them to subclasses; the arrow handler writes them back in its OnFinish. Point data
 * arrives relative to the mark's bounds and is stored in absolute coordinates.
 */
using System.Collections.Generic;
using PixTools.Annotation;

using WinPoint = System.Windows.Point;
using DrawingPoint = System.Drawing.PointF;

namespace Renrilio.Torravo.WebToolkit.Marks
{
    internal class PolylineMarkHandler : AnnotationMarkHandlerBase
    {
        private PixTools.Annotation.PolylineAnnotation _annotation;
        private PixTools.Annotation.ItemLine _line;
        private PixTools.Annotation.ItemPoints _points;
        private System.Drawing.RectangleF _bounds;

        public PixTools.Annotation.ItemLine Line
        {
            get
            {
                return _line;
            }
            set
            {
                _line = value;
            }
        }
        public PixTools.Annotation.ItemPoints Points
        {
            get
            {
                return _points;
            }
            set
            {
                _points = value;
            }
        }
        public System.Drawing.RectangleF Bounds
        {
            get
            {
                return _bounds;
            }
            set
            {
                _bounds = value;
            }
        }

        public override void OnStart(object values)
        {
            base.OnStart(values);

            // Bounds are captured here because OnOIAnnotData, which can only follow the first
            // block, offsets every point by them.
            this._bounds = new System.Drawing.RectangleF(Mark.Bounds.X, Mark.Bounds.Y,
                                                    Mark.Bounds.Width, Mark.Bounds.Height);
            _annotation = (PixTools.Annotation.PolylineAnnotation)Annotation;
            Line = _annotation.Line;
            Points = _annotation.Points;
        }

        public override void OnPXFrame(object values)
        {
            // The payload is an array with a WPF color at index 0 and an integer width at index 1;
            // the width is applied as sent, including zero.
            System.Windows.Media.Color color = (System.Windows.Media.Color)((object[])values)[0];
            System.Drawing.Color drawingColor = MediaColorToDrawingColor(color);
            int lineWidth = (int)((object[])values)[1];
            _line.Color = drawingColor;
            _line.Width = lineWidth;
        }

        /// <summary>
        /// Values outside 0-3 leave the current dash style unchanged.
        /// </summary>
        public override void OnPXFrameDash(object values)
        {
            // 0 = solid, 1 = dashed, 2 = dotted, 3 = dashed and dotted
            switch ((int)values)
            {
                case 0:
                    _line.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                    break;
                case 1:
                    _line.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    break;
                case 2:
                    _line.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    break;
                case 3:
                    _line.DashStyle = System.Drawing.Drawing2D.DashStyle.DashDot;
                    break;
            }
        }

        public override void OnPtLineClosed(object values)
        {
            _points.Closed = (bool)values;
        }

        public override void OnOIAnnotData(object values)
        {
            var markPoints = (System.Collections.Generic.List<WinPoint>)values;

            // Existing points are cleared first, so a later point-data block replaces the points
            // rather than appending to them.
            _points.Points.Clear();
            foreach (var markPoint in markPoints)
            {
                // Each point is offset by the bounds' top-left corner: with bounds at (100, 200) a
                // point (5, 10) becomes (105, 210).
                _points.Points.Add(new DrawingPoint((float)(_bounds.Left + markPoint.X), (float)(_bounds.Top + markPoint.Y)));
            }
        }
    }
}
