/*
 * Reads, rewrites and merges the annotation file that sits beside a session's image. Each
 * operation runs inside one of two wrappers that trace and swallow a fixed set of file and format
 * exceptions, so such a failure gives the caller a default instead of an exception. Most reads and
 * writes of an annotation file take the lock object that AnnotationLocker returns for that file
 * name. The rotate and crop operations read their file name and session id from the thread-static
 * Properties dictionary, so a caller must store those entries on the same thread first.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using PixTools;
using PixTools.Annotation;
using PixTools.PixCore;
using PixTools.PixImaging;
using System;
using System.Drawing;

namespace Renrilio.Torravo.WebToolkit.Annotations
{
    /// <summary>
    /// Holds the per-thread state and the key names used by all annotation operations. The
    /// dictionary is thread-static, so a request sees only the entries its own thread set.
    /// </summary>
    public static class AnnotationManager
    {
        // ReSharper disable once MemberCanBePrivate.Global
        public static Dictionary<string, object> Properties => _properties ?? (_properties = new Dictionary<string, object>());

        /// <summary>
        /// Has no initializer, and the Properties getter creates the dictionary lazily, because a
        /// [ThreadStatic] field starts out null on every thread.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, object> _properties;

        public static string Mode = "mode";

        /// <summary>
        /// Rotate and crop read the session id under this key and build the IO object for loading
        /// and saving from it.
        /// </summary>
        public static string SessionId = "sessionId";

        public static string JobId = "jobId";

        public static string ImageNumber = "imageNumber";

        public static string Style = "style";

        /// <summary>
        /// Rotate and crop read the annotation file path from Properties under this key; a blank or
        /// missing-on-disk path makes them do nothing.
        /// </summary>
        public static string Filename = "annotationFilename";

        public static string Rotate = "annotationRotate";

        /// <summary>
        /// A non-blank value under this key makes rotate and crop also overwrite the '.orig' copy
        /// with the transformed annotations.
        /// </summary>
        public static string SyncId = "annotationSyncId";

        public static object GetValue(string key)
        {
            object value;

            // Returns null for an absent key, where the Properties indexer would throw
            // KeyNotFoundException; a stored null also comes back as null.
            return Properties.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Invokes func with the three arguments and returns its result. If one of the four caught
        /// exception types is thrown, including types derived from them, the message is traced at
        /// Verbose level and defaultValue is returned. Any other exception propagates to the
        /// caller.
        /// </summary>
        private static T AnnotationOperation<T>(string session, string job, int imageNumber,
            T defaultValue, Func<string, string, int, T> func)
        {
            try
            {
                return func.Invoke(session, job, imageNumber);
            }
            catch (InvalidOperationException checkedOutException)
            {
                WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, checkedOutException.Message);
            }
            catch (PixNotSupportedTagException unsupportedTagEx)
            {
                WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, unsupportedTagEx.Message);
            }
            catch (PixCantOpenFileException cantOpenFileEx)
            {
                WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, cantOpenFileEx.Message);
            }
            catch (FileNotFoundException fileNotFoundEx)
            {              
                WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, fileNotFoundEx.Message);
            }
            return defaultValue;
        }

        /// <summary>
        /// Gives the same handling to work with no result: a caught exception is traced and the
        /// call returns normally, so the caller cannot tell whether the action completed.
        /// </summary>
        private static void AnnotationOperation(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (InvalidOperationException checkedOutException)
            {
                WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, checkedOutException.Message);
            }
            catch (PixNotSupportedTagException unsupportedTagEx)
            {
                WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, unsupportedTagEx.Message);
            }
            catch (PixCantOpenFileException cantOpenFileEx)
            {
                WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, cantOpenFileEx.Message);
            }
            catch (FileNotFoundException fileNotFoundEx)
            {
                WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, fileNotFoundEx.Message);
            }
        }

        /// <summary>
        /// Loads the annotations, stamps them with the image's resolution and size, and when mode
        /// is nonzero and items exist, burns them into the image. The returned image carries the
        /// loaded document as its Annotations. On a caught exception, the image passed in is
        /// returned as the default.
        /// </summary>
        public static PixImage MergeAnnotations(PixImage image, string annotationFilename, string sessionId, 
            int imageNumber, uint mode)
        {
         
            return AnnotationOperation(sessionId, "", imageNumber, image, (s, j, i) =>
            {
                AnnotationDocument annotationDocument = null;
                WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, $"Acquiring lock object on {annotationFilename}");
                // Held for the load and merge, so a writer that takes the same lock object cannot
                // delete and resave the file while it is being read.
                lock (AnnotationLocker.GetLockObject(annotationFilename))
                {
                    WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, $"Got lock object on {annotationFilename}");
                    annotationDocument = PixImageAnnotationStorage.Load(annotationFilename, 0,
                        new ObfuscateIO(s));
                    // For example, a 2480x3508 image at 300 DPI sets ReferencedDpi to (300, 300)
                    // and ReferencedImageSize to 2480x3508.
                    annotationDocument.ReferencedDpi = new PointF((float)image.XResolution,
                        (float)image.YResolution);
                    annotationDocument.ReferencedImageSize = new Size(image.Width, image.Height);
                    if (mode != 0 && annotationDocument != null &&
                        annotationDocument.Items != null && annotationDocument.Items.Count > 0)
                    {
                        // Items are cloned into a separate document. Disposing mergeDocument
                        // afterwards therefore leaves the loaded document intact, and that
                        // document is attached to the image at the end.
                        AnnotationDocument mergeDocument = new AnnotationDocument();
                        WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, "Annotations - defined order:");
                        foreach (var item in annotationDocument.Items)
                        {
                            WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, $"{item}, {item.Bounds}");
                            var newItem = item.Clone();
                            mergeDocument.Items.Add(newItem);
                            // Each clone is brought to front right after it is added, so later
                            // items in the source list end up above earlier ones; the two trace
                            // loops log the source order and the resulting merge order.
                            mergeDocument.Items.BringToFront(newItem);
                        }
                        WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, "Annotations - merge order:");
                        foreach (var item in mergeDocument.Items)
                        {
                            WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, $"{item}, {item.Bounds}");
                        }
                        // The merged result replaces the captured image variable, which is what
                        // the lambda returns.
                        image = image.MergeAnnotations(
                            mergeDocument,
                            MergeAttributes.AnnotationMergeAttribute_text | 
                            MergeAttributes.AnnotationMergeAttribute_graphics,
                            new PixImageTransformer());
                        mergeDocument.Dispose();
                    }
                }
                // Assigned even when mode is 0 or nothing was merged, so the loaded annotations
                // are attached whenever the load succeeded.
                image.Annotations = annotationDocument;
                return image;
            });
        }

        /// <summary>
        /// Loads the internal '.ann' file for the session, job and image number under its lock and
        /// converts its items into AnnotationSettings on result. On a caught exception, such as a
        /// missing file, result comes back as passed in. The null check below then gives it an
        /// empty array, so Annotations is non-null on return.
        /// </summary>
        public static ImageInformation GetAnnotations(string sessionId, string jobId, int imageNumber, ImageInformation result)
        {
            result = AnnotationOperation(sessionId, jobId, imageNumber, result, (s, j, i) =>
            {
                // EditAnnotations builds its path with the same helper and arguments, so reads and
                // writes target the same file and the same lock object.
                string filename = Common.GetInternalFilename(s, j, i, Common.ImageFileKind.Original, "ann", "");
                lock (AnnotationLocker.GetLockObject(filename))
                {
                    AnnotationDocument annotationDocument = PixImageAnnotationStorage.Load(filename, 0, new ObfuscateIO(s));
                    result.Annotations = AnnotationSettingsFactory.CreateAnnotationSettings(annotationDocument.Items);
                    annotationDocument.Dispose();
                }
                return result;
            });
            if (result.Annotations == null)
            {
                result.Annotations = new AnnotationSettings() { Annotations = new AnnotationItemSettings[0] };
            }
            return result;
        }

        /// <summary>
        /// Replaces the stored annotations with settings. A non-empty list is validated, converted
        /// item by item and saved over the '.ann' file. An empty list deletes the '.ann' file and
        /// resaves the matching image. On success result.Annotations is set to settings; a caught
        /// exception leaves result as passed in.
        /// </summary>
        public static ImageInformation EditAnnotations(string sessionId, string jobId, int imageNumber,
            AnnotationSettings settings, ImageInformation result)
        {
            result =  AnnotationOperation(sessionId, jobId, imageNumber, result, (s, j, i) => 
           {
               AnnotationDocument annotationDocument = null;
               var filename = Common.GetInternalFilename(sessionId, jobId, imageNumber, Common.ImageFileKind.Original, "ann", "");
               string filenameOrig = filename + ".orig";
               // The image sits next to the annotation file with the same base name, so 'x.ann'
               // maps to 'x.tif'.
               var tiffFilename = Path.ChangeExtension(filename, "tif");
               var obfuscateIO = new ObfuscateIO(sessionId);
               if (settings.Annotations.Length > 0)
               {
                   if (annotationDocument == null)
                   {
                       AnnotationSettingsConverter converter = new AnnotationSettingsConverter();
                       // Runs before any item is converted or the file is touched, so an exception
                       // from it leaves the stored file unchanged.
                       converter.ValidateAnnotationSettings(settings);
                       annotationDocument = new AnnotationDocument();
                       string value;
                       foreach (var setting in settings.Annotations)
                       {
                           AnnotationItem ai = converter.ToAnnotationItem(setting, out value);
                           annotationDocument.Items.Add(ai);
                       }
                       lock (AnnotationLocker.GetLockObject(filename))
                       {
                           // Delete and save happen under one lock, so a reader holding the same
                           // lock sees either the old file or the complete new one. File.Delete
                           // does not throw when the file is absent.
                           File.Delete(filename);
                           PixImageAnnotationStorage.Save(annotationDocument, filename, 0, obfuscateIO);
                       }
                       annotationDocument.Dispose();
                   }
               }
               else
               {
                   lock (AnnotationLocker.GetLockObject(filename))
                   {
                       File.Delete(filename);
                   }
                   // Only Images[0] is kept. The storage is closed before saving so the same file
                   // can be recreated with OpenFileMode.Create, reusing the image's own file type,
                   // name and compression settings.
                   var imageStorage = PixImageStorage.Open(tiffFilename, obfuscateIO);
                   var pixImage = imageStorage.Images[0];
                   imageStorage.CloseFile();
                   PixImageStorage.Save(pixImage, pixImage.StorageInformation.FileType, pixImage.StorageInformation.FileName,
                       pixImage.StorageInformation.CompressionSettings, OpenFileMode.Create,
                       obfuscateIO).Dispose();
               }
               result.Annotations = settings;
               return result;
           });
            return result;
        }

        /// <summary>
        /// Transforms the current thread's annotation file to match orientation. If the Filename
        /// key, or the SessionId key once the file exists, is absent from Properties, the indexer
        /// throws KeyNotFoundException, which is not caught and propagates.
        /// </summary>
        public static void RotateAnnotations(PixImage image, PixTools.PixOrientation orientation)
        {
            AnnotationOperation(() =>
            {
                string filename = (string)Properties[Filename];
                if (!string.IsNullOrWhiteSpace(filename) && File.Exists(filename))
                {
                    string filenameOrig = filename + ".orig";
                    // The live file is copied to '.orig' and the document is loaded from that
                    // copy, so the transform starts from the file's current state. Any earlier
                    // '.orig' is overwritten.
                    File.Copy(filename, filenameOrig, true);
                    var sessionId = (string)Properties[AnnotationManager.SessionId];
                    var obfuscateIO = new ObfuscateIO(sessionId);
                    var annotationDocument = PixImageAnnotationStorage.Load(filenameOrig, 0, obfuscateIO);
                    annotationDocument.ReferencedDpi = new PointF((float)image.XResolution,
                        (float)image.YResolution);
                    annotationDocument.ReferencedImageSize = new Size(image.Width, image.Height);
                    // Both point arguments are 1.0, so the orientation and image size are what
                    // shape the transform.
                    var transform = new AnnotationTransform(orientation, new PointF(1.0f, 1.0f),
                        new PointF(1.0f, 1.0f), image.Size);
                    annotationDocument.Transform(transform);
                    // Only replacing the live file takes the lock; the '.orig' writes below are
                    // made without it.
                    lock (AnnotationLocker.GetLockObject(filename))
                    {
                        File.Delete(filename);
                        PixImageAnnotationStorage.Save(annotationDocument, filename, 0, obfuscateIO);
                    }
                    // With a sync id set, '.orig' is overwritten with the transformed annotations
                    // too; without one it keeps the state from before this call.
                    if (!string.IsNullOrWhiteSpace((string)GetValue(AnnotationManager.SyncId)))
                    {
                        File.Delete(filenameOrig);
                        PixImageAnnotationStorage.Save(annotationDocument, filenameOrig, 0, obfuscateIO);
                    }
                    annotationDocument.Dispose();
                }
            });
        }

        /// <summary>
        /// Shifts every annotation by the crop rectangle's top-left corner so positions are
        /// relative to the cropped area. For example, with rect at (100, 50), an item at Left 300,
        /// Top 200 moves to 200, 150.
        /// </summary>
        public static void CropAnnotations(PixImage image, Rectangle rect)
        {
            AnnotationOperation(() =>
            {
                string filename = (string)Properties[Filename];
                if (!string.IsNullOrWhiteSpace(filename) && File.Exists(filename))
                {
                    string filenameOrig = filename + ".orig";
                    File.Copy(filename, filenameOrig, true);
                    var sessionId = (string)Properties[AnnotationManager.SessionId];
                    var obfuscateIO = new ObfuscateIO(sessionId);
                    var annotationDocument = PixImageAnnotationStorage.Load(filenameOrig, 0, obfuscateIO);
                    // With no items, nothing is saved and the live file stays as it was, while the
                    // '.orig' copy made above remains.
                    if (annotationDocument.Items != null && annotationDocument.Items.Count > 0)
                    {
                        annotationDocument.ReferencedDpi = new PointF((float)image.XResolution,
                            (float)image.YResolution);
                        annotationDocument.ReferencedImageSize = new Size(image.Width, image.Height);
                        foreach (var item in annotationDocument.Items)
                        {
                            item.Left -= rect.Left;
                            item.Top -= rect.Top;
                        }
                        lock (AnnotationLocker.GetLockObject(filename))
                        {
                            File.Delete(filename);
                            PixImageAnnotationStorage.Save(annotationDocument, filename, 0, obfuscateIO);
                        }
                        if (!string.IsNullOrWhiteSpace((string)GetValue(AnnotationManager.SyncId)))
                        {
                            File.Delete(filenameOrig);
                            PixImageAnnotationStorage.Save(annotationDocument, filenameOrig, 0, obfuscateIO);
                        }
                    }
                    annotationDocument.Dispose();
                }
            });
        }

        /// <summary>
        /// Copies document 0 of the annotation file into imageFilename, using the same IO object
        /// for load and save. Nothing happens when the annotation file does not exist. No lock
        /// object is taken here.
        /// </summary>
        public static void AddAnnotationsToTiffHeader(string annotationFilename, string imageFilename,
            ObfuscateIO obfuscateIO)
        {
            if (File.Exists(annotationFilename))
            {
                AnnotationOperation(() =>
                {
                    var annotationDocument = PixImageAnnotationStorage.Load(annotationFilename, 0,
                        obfuscateIO);
                    PixImageAnnotationStorage.Save(annotationDocument, imageFilename, 0, obfuscateIO);
                    annotationDocument.Dispose();
                });
            }
        }
    }
}
