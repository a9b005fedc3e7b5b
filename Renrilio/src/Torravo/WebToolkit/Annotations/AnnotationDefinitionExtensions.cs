/*
 * Reads an image stream, decodes its first frame and pulls the raw byte values of the requested
 * IFD tags out of its metadata. It then hands the first tag's bytes to AnnotationHelper to rebuild
 * the annotation items. GetImageInfo fills a caller-supplied array slot by slot, parallel to
 * tagIds, and leaves the source stream rewound to its start.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using Renrilio.InputAccel.CoreUI;
using PixTools.Annotation;
using PixTools.PixCore;

namespace Renrilio.Torravo.WebToolkit.Annotations
{
    internal static class AnnotationDefinitionExtensions
    {
        public static void GetImageInfo(Stream stream, int[] tagIds, out BitmapSource imageSource, byte[][] data)
        {
            imageSource = null;
            // An empty stream leaves imageSource null and every slot of data untouched.
            if (stream.Length > 0)
            {
                // The bytes are copied into a separate memory stream and the source is rewound
                // both before and after, so the caller's stream ends at position zero.
                stream.Seek(0, SeekOrigin.Begin);
                var memoryStream = new MemoryStream();
                stream.CopyTo(memoryStream);
                stream.Seek(0, SeekOrigin.Begin);
                memoryStream.Seek(0, SeekOrigin.Begin);
                var decoder = BitmapDecoder.Create(memoryStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // Only the first frame is inspected and returned as the image source.
                var frame = decoder.Frames[0];
                var metadata = frame.CreateInPlaceBitmapMetadataWriter();
                
                if (tagIds != null)
                {
                    for (var i = 0; i < tagIds.Length; i++)
                    {
                        // For tag 32932 the query reads /ifd/{uint=32932}. Only byte-array values
                        // are stored; any other slot keeps whatever the caller put there.
                        var propName = "/ifd/{uint=" + tagIds[i] + "}";
                        if (metadata != null && metadata.ContainsQuery(propName))
                        {
                            var d = metadata.GetQuery(propName) as byte[];
                            if (d != null)
                            {
                                data[i] = d;
                            }
                        }
                    }
                }
                imageSource = frame;
            }
        }

        public static IEnumerable<AnnotationItem> FromStream(Stream imageStream, out BitmapSource imageSource)
        {
            // The two slots line up with the two IDs from GetAnnotationTagIds, and only slot 0 is
            // decoded into annotations.
            var allData = new byte[2][];
            GetImageInfo(imageStream, AnnotationHelper.GetAnnotationTagIds(), out imageSource, allData);
            return AnnotationHelper.FromPixTool(imageSource, allData[0]);
        }

    }
}
