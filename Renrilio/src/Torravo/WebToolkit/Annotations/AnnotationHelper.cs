/*
 * Rebuilds annotation items from the decoded mark blocks of an image. FromPixTool walks the blocks
 * in order, checks the OIGroup default block against NvcOiGroup, and collects every other block
 * into groups, each led by a MarkAttributes block. Each finished group goes to
 * AnnotationPtConverter, which reads the mark type from that leading block and creates an empty
 * annotation of the matching class. A mark handler then fills that annotation from the whole
 * group. A group whose mark type has no builder gives null and is left out of the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media.Imaging;
using Renrilio.InputAccel.CoreUI;
using Renrilio.InputAccel.Formats;
using PixTools.Annotation;
using PixTools.PixCore;
using Rect = System.Windows.Rect;
using WinDraw = System.Drawing;
using PixTools.PixCore.Exceptions;
using PixTools.PixCore.Tags;
using PixTools.PixToolsResources;
using Renrilio.Torravo.WebToolkit.Marks;

namespace Renrilio.Torravo.WebToolkit.Annotations
{
    internal static class AnnotationHelper
    {
        /// <summary>
        /// Order matters: FromStream decodes only the data read for the first ID.
        /// </summary>
        static readonly int[] AnnotationTagIDs = new[]
        {
            32932,  //0x80A4    Marker Data
			65500   //0xfffc	PixTools Group chunk: Path, Annotation or Field start.
        };

        public static int[] GetAnnotationTagIds()
        {
            return AnnotationTagIDs;
        }

        /// <summary>
        /// Returns the midpoint, so Rect(10, 20, 100, 50) gives Point(60, 45).
        /// </summary>
        public static Point Center(this Rect rect)
        {
            return new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        }

        public static IEnumerable<PixTools.Annotation.AnnotationItem> FromPixTool(BitmapSource imageSource, byte[] dataRead)
        {
            bool isNvcAnnotations = false;
            return FromPixTool(imageSource, dataRead, out isNvcAnnotations);
        }

        public static IEnumerable<PixTools.Annotation.AnnotationItem> FromPixTool(BitmapSource imageSource, byte[] dataRead, out bool isNvcAnnotations)
        {
            var marks = MarkHelper.Decode(dataRead);
            var ret = new List<PixTools.Annotation.AnnotationItem>();
            isNvcAnnotations = false;

            if (marks != null)
            {
                var groupMarks = new List<MarkBlock>();

                foreach (var block in marks)
                {
                    if (block is MarkDefaultNamedBlock)
                    {
                        var defaultBlock = (MarkDefaultNamedBlock)block;
                        // Default blocks never join a mark group. If several OIGroup blocks
                        // appear, the last one decides the flag.
                        if (defaultBlock.DefaultBlockType == TypeOfDefaultBlocks.OIGroup)
                        {
                            var val = (string)defaultBlock.Value;
                            isNvcAnnotations = val.Equals(AnnotationPtConverter.NvcOiGroup);
                        }
                    }
                    else
                    {
                        // Blocks that come before the first MarkAttributes are grouped with it,
                        // not dropped: the MarkAttributes block goes first in its group, because
                        // the converter casts the group's first block to MarkAttributes.
                        if (block is MarkAttributes && groupMarks.Count > 0 && groupMarks[0] is MarkAttributes)
                        {
                            var annot = AnnotationPtConverter.ExtractAnnotationFromPixTool(imageSource, groupMarks);

                            if (annot != null)
                            {
                                ret.Add(annot);
                            }

                            groupMarks.Clear();
                        }
                        // For blocks N1, A1, N2, A2, where A is a MarkAttributes block, the steps
                        // run as follows. N1 gives [N1]. A1 is inserted in front, giving [A1, N1].
                        // N2 is appended. A2 then flushes [A1, N1, N2] and starts [A2].
                        groupMarks.Insert(block is MarkAttributes ? 0 : groupMarks.Count, block);
                    }
                }

                // The last group has no MarkAttributes after it, so it is flushed here; blocks
                // with no MarkAttributes at all make no annotation.
                if (groupMarks.Count > 0 && groupMarks[0] is MarkAttributes)
                {
                    var annot = AnnotationPtConverter.ExtractAnnotationFromPixTool(imageSource, groupMarks);

                    if (annot != null)
                    {
                        ret.Add(annot);
                    }

                    groupMarks.Clear();
                }
            }

            // The list is empty when Decode yields null or when no group carries a mark type that
            // has a builder.
            return ret;
        }
    }

    internal static class AnnotationPtConverter
    {
        /// <summary>
        /// Compared with the OIGroup value using ordinal string equality.
        /// </summary>
        public static readonly String NvcOiGroup = "[NVC]";

        public static AnnotationItem ExtractAnnotationFromPixTool(BitmapSource imageSource, List<MarkBlock> marks)
        {
            AnnotationItem item = null;
            // The cast throws unless the group starts with a MarkAttributes block, and FromPixTool
            // only passes groups that do.
            var markAttrib = (MarkAttributes)marks[0];
            if (markAttrib.TypeOfMark == TypeOfMarks.AttachNote)
            {
                // With alpha running from 0 to 255, an alpha of 0 through 9 counts as having no
                // graphic. The type is changed on the shared attributes object, so the handler
                // sees TypedText.
                if (markAttrib.Transparent || markAttrib.Color1.A < 10)
                {
                    //
                    // Configured as popup but have no graphic attached
                    // It should be a TypedText or Stamp but CC store it as popup with empty image
                    // So we reopen it as typed text
                    //
                    markAttrib.TypeOfMark = TypeOfMarks.TypedText;
                }
            }
            // Unknown, ImageReference, TextFromFile, Form and OCRRegion build nothing and return
            // null, as does any integer outside the enum.
            switch (markAttrib.TypeOfMark)
            {
                case TypeOfMarks.ImageEmbedded:
                    item = GetImageAnnotationItem(imageSource, marks, new ImageMarkHandler());
                    break;
                case TypeOfMarks.StraightLine:
                case TypeOfMarks.FreehandLine:
                    item = GetArrowAnnotationItem(imageSource, marks, new ArrowMarkHandler());
                    break;
                case TypeOfMarks.HollowRectangle:
                case TypeOfMarks.FilledRectangle:
                    item = GetRectangleAnnotationItem(imageSource, marks, new RectangleMarkHandler());
                    break;
                case TypeOfMarks.TypedText:
                case TypeOfMarks.TextStamp:
                    item = GetTextAnnotationItem(imageSource, marks, new TextMarkHandler());
                    break;
                case TypeOfMarks.AttachNote:
                    item = GetPopupAnnotationItem(imageSource, marks, new PopupMarkHandler());
                    break;
                case TypeOfMarks.Unknown:
                case TypeOfMarks.ImageReference:
                    break;
                case TypeOfMarks.TextFromFile:
                    break;
                case TypeOfMarks.Form:
                    break;
                case TypeOfMarks.OCRRegion:
                    break;
            }

            return item;
        }

        /// <summary>
        /// Creates an empty ImageAnnotation and lets the handler fill it from the whole group. The
        /// handler is cast to IAnnotationMarkProcessor, so it must implement that interface too.
        /// The arrow, popup and text builders below follow the same pattern.
        /// </summary>
        private static AnnotationItem GetImageAnnotationItem(BitmapSource imageSource, List<MarkBlock> marks, IAnnotationMarkHandler markHandler)
        {
            AnnotationItem item = new ImageAnnotation();
            ((IAnnotationMarkProcessor)markHandler).ProcessMarks(item, marks);
            return item;
        }

        private static AnnotationItem GetArrowAnnotationItem(BitmapSource imageSource, List<MarkBlock> marks, IAnnotationMarkHandler markHandler)
        {
            AnnotationItem item = new ArrowAnnotation();
            ((IAnnotationMarkProcessor)markHandler).ProcessMarks(item, marks);
            return item;
        }
        private static AnnotationItem GetPopupAnnotationItem(BitmapSource imageSource, List<MarkBlock> marks, IAnnotationMarkHandler markHandler)
        {
            AnnotationItem item = new PopupAnnotation();
            ((IAnnotationMarkProcessor)markHandler).ProcessMarks(item, marks);
            return item;
        }

        private static AnnotationItem GetTextAnnotationItem(BitmapSource imageSource, List<MarkBlock> marks, IAnnotationMarkHandler markHandler)
        {
            AnnotationItem item = new TextAnnotation();
            ((IAnnotationMarkProcessor)markHandler).ProcessMarks(item, marks);
            return item;
        }

        private static AnnotationItem GetRectangleAnnotationItem(BitmapSource imageSource, List<MarkBlock> marks, IAnnotationMarkHandler markHandler)
        {
            AnnotationItem item = null;

            var markAttrib = (MarkAttributes)marks[0];
            // Hollow and filled rectangles both land here. The Highlighting flag, not the fill,
            // picks a highlight or a redaction.
            if (markAttrib.Highlighting)
            {
                item = new HighlightAnnotation();
            }
            else
            {
                item = new RedactAnnotation();
            }

            ((IAnnotationMarkProcessor)markHandler).ProcessMarks(item, marks);
            return item;
        }
    }
}
