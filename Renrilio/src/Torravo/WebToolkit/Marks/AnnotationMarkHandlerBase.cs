/*
 * Turns a parsed sequence of mark blocks into settings on an annotation object. ProcessMarks hands
 * the first block to OnStart as the mark's attributes, dispatches each later block by type to an
 * On* hook, then calls OnFinish once. Subclasses for each annotation kind override the hooks they
 * understand. The base copies bounds, background color and caption, and supplies the orientation
 * and color conversions they share. State lives on the instance: ProcessMarks sets the annotation,
 * OnStart records the mark and caption, and OnFinish writes the caption back.
 */
using System;
using System.Collections.Generic;
using Renrilio.InputAccel.CoreUI;
using System.Windows;
using System.Windows.Media;
using System.Drawing;
using System.Windows.Resources;
using PixTools.Annotation;
using PixTools.Dialogs;

namespace Renrilio.Torravo.WebToolkit.Marks
{
    internal class AnnotationMarkHandlerBase : IAnnotationMarkHandler, IAnnotationMarkProcessor
    {
        /// <summary>
        /// Set by ProcessMarks before OnStart runs; OnStart and the hooks reach the annotation
        /// through it, so they depend on being called from ProcessMarks.
        /// </summary>
        private AnnotationItem _annotation;

        public MarkAttributes Mark { get; private set; }
        public AnnotationItem Annotation { get { return _annotation; } }
        /// <summary>
        /// Snapshot of the annotation's caption taken in OnStart; hooks may replace it, and
        /// OnFinish stores whatever it then holds on the annotation.
        /// </summary>
        public ItemCaption Caption { get; set; }
        public string NVCExtra { get; private set; }

        public virtual void OnStart(object values)
        {
            // The cast requires the first block to be a MarkAttributes; any other type throws
            // InvalidCastException before the annotation is changed.
            Mark = (MarkAttributes)values;

            // Copies the mark's bounds and its Color1 background, alpha included, onto the
            // annotation as System.Drawing values.
            Annotation.Bounds = new System.Drawing.RectangleF(Mark.Bounds.X, Mark.Bounds.Y,
                                                    Mark.Bounds.Width, Mark.Bounds.Height);

            Annotation.BackColor = System.Drawing.Color.FromArgb(Mark.Color1.A, Mark.Color1.R, Mark.Color1.G, Mark.Color1.B);

            Caption = _annotation.Caption;
           
        }

        public virtual void OnFinish()
        {
            _annotation.Caption = Caption;
        }

        public virtual void OnOIGroup(object values)
        {
        }

        public virtual void OnOIText(object values)
        {
        }

        public virtual void OnOIUGroup(object values)
        {
        }

        public virtual void OnOIUText(object values)
        {
        }

        public virtual void OnOIAnnotData(object values)
        {
        }

        public virtual void OnOIDib(object values)
        {
        }

        public virtual void OnPXFont(object values)
        {
        }

        /// <summary>
        /// This hook and the others below that throw NotImplementedException must be overridden by
        /// any subclass that will receive that block type; otherwise the exception leaves
        /// ProcessMarks before OnFinish, so the caption is not written back.
        /// </summary>
        public virtual void OnPXFrame(object values)
        {
            throw new NotImplementedException("OnPXFrame not implemented");
        }

        public virtual void OnPXFrameDash(object values)
        {
            throw new NotImplementedException("OnPXFrameDash not implemented");
        }

        public virtual void OnPXPopup(object values)
        {
            throw new NotImplementedException("OnPXPopup not implemented");
        }

        public virtual void OnPXTextOrientation(object values)
        {
        }

        public virtual void OnPXNoFrame(object values)
        {
        }

        public virtual void OnPXImageArrowHead(object values)
        {
            throw new NotImplementedException("OnPXImageArrowHead not implemented");
        }

        public virtual void OnPXImageArrowTail(object values)
        {
            throw new NotImplementedException("OnPXImageArrowTail not implemented");
        }

        public virtual void OnPTImageArrowHead(object values)
        {
            throw new NotImplementedException("OnPTImageArrowHead not implemented");
        }

        public virtual void OnPTImageArrowTail(object values)
        {
            throw new NotImplementedException("OnPTImageArrowTail not implemented");
        }

        public virtual void OnPtLineClosed(object values)
        {
            throw new NotImplementedException("OnPtLineClosed not implemented");
        }

        public virtual void OnPXTextAscent(object values)
        {
            throw new NotImplementedException("OnPXTextAscent not implemented");
        }

        public virtual void OnPXTextJustification(object values)
        {
            throw new NotImplementedException("OnPXTextJustification not implemented");
        }

        /// <summary>
        /// A value that is not a string leaves NVCExtra null.
        /// </summary>
        public virtual void OnNVCExtra(object values)
        {
            NVCExtra = values as string;
        }

        public virtual void ProcessMarks(AnnotationItem annotation, IEnumerable<MarkBlock> markBlocks)
        {
            _annotation = annotation;
            // Tracks whether the first block has been consumed; only that block goes to OnStart.
            bool start = false;

            foreach (MarkBlock mark in markBlocks)
            {
                if (!start)
                {
                    start = true;
                    OnStart(mark);
                }
                else
                {
                    // Every block after the first must be a MarkOtherNamedBlock or the cast
                    // throws; each hook receives only the block's Value, whose shape each override
                    // casts for itself.
                    var otherMark = (MarkOtherNamedBlock)mark;

                    switch (otherMark.OtherBlockType)
                    {
                        // Unknown, user-data, DPI and image-size blocks, and any type not listed,
                        // are skipped without effect.
                        case TypeOfOtherBlocks.Unknown:
                            break;

                        case TypeOfOtherBlocks.PXUserDataStorage:                        
                            break;

                        case TypeOfOtherBlocks.PXPersistentUserData:                        
                            break;

                        case TypeOfOtherBlocks.PXDpi:
                            break;

                        case TypeOfOtherBlocks.PXImageSize:
                            break;

                        case TypeOfOtherBlocks.OIAnnotData:                        
                            OnOIAnnotData(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.OIDib:
                            OnOIDib(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.OiGroup:
                            OnOIGroup(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.OIUGroup:
                            OnOIUGroup(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.OIText:
                            OnOIText(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.OIUText:                        
                            OnOIUText(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.PXFrame:                        
                            OnPXFrame(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.PXFrameDash:
                            OnPXFrameDash(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.PXNoFrame:
                            OnPXNoFrame(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.PXImageArrowHead:                       
                            OnPXImageArrowHead(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.PXImageArrowTail:                        
                            OnPXImageArrowTail(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.PXPopup:                        
                            OnPXPopup(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.PXFont:                        
                            OnPXFont(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.PXTextOrientation:                        
                            OnPXTextOrientation(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.PXTextAscent:
                            OnPXTextAscent(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.PXTextJustification:
                            OnPXTextJustification(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.PTImageArrowHead:                        
                            OnPTImageArrowHead(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.PTImageArrowTail:
                            OnPTImageArrowTail(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.PtLineClosed:
                            OnPtLineClosed(otherMark.Value);
                            break;

                        case TypeOfOtherBlocks.NVCExtra:                        
                            OnNVCExtra(otherMark.Value);
                            break;

                        default:
                            break;
                    }
                }
            }

            // An empty sequence never reaches OnStart, so OnFinish is skipped too and the
            // annotation is left unchanged.
            if(start)
            {
                OnFinish();
            }
        }

        /// <summary>
        /// Maps the mark's 1-8 orientation code to a PixOrientation: 1-4 are the 0, 90, 180 and 270
        /// rotations and 5-8 their antialiased forms, so 6 gives AntialiasOrientation90. Any other
        /// value, including 0, falls back to Orientation0.
        /// </summary>
        public PixTools.PixOrientation GetPixOrientation(int orientation)
        {
            PixTools.PixOrientation result = PixTools.PixOrientation.Orientation0;

            switch (orientation)
            {
                case 1:
                    result = PixTools.PixOrientation.Orientation0;
                    break;
                case 2:
                    result = PixTools.PixOrientation.Orientation90;
                    break;
                case 3:
                    result = PixTools.PixOrientation.Orientation180;
                    break;
                case 4:
                    result = PixTools.PixOrientation.Orientation270;
                    break;
                case 5:
                    result = PixTools.PixOrientation.AntialiasOrientation0;
                    break;
                case 6:
                    result = PixTools.PixOrientation.AntialiasOrientation90;
                    break;
                case 7:
                    result = PixTools.PixOrientation.AntialiasOrientation180;
                    break;
                case 8:
                    result = PixTools.PixOrientation.AntialiasOrientation270;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Copies alpha, red, green and blue unchanged, so a transparent WPF color stays
        /// transparent in GDI+.
        /// </summary>
        public System.Drawing.Color MediaColorToDrawingColor(System.Windows.Media.Color fromColor)
        {
            return System.Drawing.Color.FromArgb(fromColor.A, fromColor.R, fromColor.G, fromColor.B);
        }
    }
}
