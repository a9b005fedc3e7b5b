/*
 * Pipeline filter that draws stored annotations onto each image it processes. The constructor
 * reads the annotation mode, file name, session id and image number from the filter settings once.
 * ProcessImage then clones the incoming image and, when both file name and session id are
 * non-blank, passes the copy and those values to AnnotationManager.MergeAnnotations and traces the
 * elapsed time. The filter accepts every color format as is and cannot be cloned.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;

using Renrilio.Torravo.WebCaptureInterfaces;
using Renrilio.Torravo.WebToolkit.Annotations;
using PixTools;
using PixTools.PixIp;
using PixTools.Annotation;


namespace Renrilio.Torravo.WebToolkit.Filters
{
    class AnnotationProcessorFilter : CCTFilter
    {
        private string _annotationFilename;
        private string _sessionId;
        private int _imageNumber;
        private uint _annotationMode;
        
        // constructor
        public AnnotationProcessorFilter(string filterName, FilterProperty[] settings)
            : base(filterName, settings)
        {
          // Mode is parsed as an unsigned integer, limited to 0 or 1, with "0" as fallback. It is
          // read before the try block so that the catch below can override it.
          _annotationMode = CheckParameter(FilterSettings,
                                AnnotationManager.Mode,
                                uint.Parse,
                                v => (v >= 0 && v <= 1),
                                "0");

          // First throws when a setting name is absent, and any failure in this block drops the
          // mode to 0. Fields assigned before the failure keep their values, so a missing session
          // id leaves _sessionId null and ProcessImage skips the merge.
          try
          {
            _annotationFilename = FilterSettings.First(x => x.Name == AnnotationManager.Filename).Value;
            _sessionId = FilterSettings.First(x => x.Name == AnnotationManager.SessionId).Value;

            _imageNumber = CheckParameter(FilterSettings,
                                  AnnotationManager.ImageNumber,
                                  int.Parse,
                                  v => (v >= 0),
                                  "0");
          }
          catch(Exception)
          {
            _annotationMode = 0;
          }
        }

        protected override PixImage ProcessImage(PixImage image, PixTools.PixIp.PixIpResult filterResult, bool allowModify)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // clone the original image
            PixImage annotatedImage = image.Clone();

            // Without both values the unannotated copy is returned and only a trace message is
            // written.
            if (!string.IsNullOrWhiteSpace(_annotationFilename) && !string.IsNullOrWhiteSpace(_sessionId))
            {
                // create markup merged tiff
                annotatedImage = AnnotationManager.MergeAnnotations(annotatedImage, _annotationFilename, _sessionId, 
                                                                    _imageNumber, _annotationMode);
                stopwatch.Stop();
                // _imageNumber is also used as the trace event id, here and in the skip branch.
                WebToolkitTracer.TraceEvent(TraceEventType.Information, _imageNumber, 
                                            string.Format("Annotation processing: {0}ms", stopwatch.ElapsedMilliseconds));
            }
            else
            {
                WebToolkitTracer.TraceEvent(TraceEventType.Information, _imageNumber,
                                            "Annotation processing: not processing because _annotationFilename and/or _sessionId not defined.");
            }

            return annotatedImage;
        }


        /// <summary>
        /// Returning true for every format, and echoing the format below, means no conversion is
        /// requested before ProcessImage.
        /// </summary>
        protected override bool CanProcessImageFormat(PixTools.ColorFormat colorFormat)
        {
            return true;
        }

        protected override PixTools.ColorFormat GetPreferredImageFormat(PixTools.ColorFormat colorFormat)
        {
            return colorFormat;
        }

        /// <summary>
        /// Callers that duplicate filters get NotSupportedException here.
        /// </summary>
        public override PixIpFilter Clone()
        {
            throw new NotSupportedException("Cloning is not supported by this filter.");
        }

    }
}
