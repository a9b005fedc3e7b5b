/*
 * Declares two contracts for turning decoded mark blocks into annotation items.
 * IAnnotationMarkHandler offers one callback per block kind, plus start and finish hooks, and each
 * receives the block's value as an untyped object. IAnnotationMarkProcessor fills a given
 * annotation from a sequence of blocks. AnnotationPtConverter casts each handler it creates to
 * that interface, so those handlers must implement both.
 */
using System;
using System.Collections.Generic;
using System.Windows.Automation;
using PixTools.Annotation;
using Renrilio.InputAccel.CoreUI;
using WinDraw = System.Drawing;
using System.Windows.Ink;
using System.Windows;
using PixTools.PixCore;
using PixTools.PixCore.FileSupport;
using PixTools.Annotation.CoreCapture;
using PixTools.PixCore.Exceptions;
using PixTools.PixCore.Tags;

namespace Renrilio.Torravo.WebToolkit.Marks
{
    interface IAnnotationMarkHandler
    {
        void OnStart(Object values);
        void OnFinish();
        void OnOIGroup(Object values);
		void OnOIUGroup(Object values);
		void OnOIText(Object values);
		void OnOIUText(Object values);
		void OnOIAnnotData(Object values);
		void OnOIDib(Object values);
		void OnPXPopup(Object values);
		void OnPXFrameDash(Object values);
		void OnPXFrame(Object values);
		void OnPXNoFrame(Object values);
		void OnPXTextOrientation(Object values);
		void OnPXTextAscent(Object values);
		void OnPXTextJustification(Object values);
		void OnPXFont(Object values);
		void OnPXImageArrowHead(Object values);
		void OnPXImageArrowTail(Object values);
		void OnPTImageArrowHead(Object values);
		void OnPTImageArrowTail(Object values);
		void OnPtLineClosed(Object values);
	    void OnNVCExtra(Object values);
    }

    interface IAnnotationMarkProcessor
    {
        void ProcessMarks(AnnotationItem annotation, IEnumerable<MarkBlock> markBlocks);
    }
}
