/*
 * Bundles one image's page number, URL, temp-file flag, metadata, image info, filter results,
 * modified flag and annotation settings as settable properties, with no logic or validation.
 */
using PixTools;
using PixTools.Annotation;

using Renrilio.Torravo.WebCaptureInterfaces;

namespace Renrilio.Torravo.WebToolkit
{
    public class ImageInformation
    {
      public int ImageNumber { get; set; }
      public string ImageUrl {get;set;}
      public bool TempFile { get; set; }
      public MetaData MetaData { get; set; }
      public ImageInfo ImageInfo { get; set; }
      public FilterResult[] FiltersResults { get; set;}
      public bool ModifiedImage {get;set;}
      public AnnotationSettings Annotations { get; set; }
    }
}
