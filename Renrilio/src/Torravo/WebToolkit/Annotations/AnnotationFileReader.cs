using System.Collections.Generic;
using PixTools.Annotation;

namespace Renrilio.Torravo.WebToolkit.Annotations
{
    /// <summary>
    /// Reads the annotations that PixTools stores in an image file.
    /// </summary>
    internal static class AnnotationFileReader
    {
        /// <summary>
        /// Items of the page. Throws PixNotSupportedTagException when the page holds none and
        /// PixCantOpenFileException when the file cannot be opened.
        /// </summary>
        public static IEnumerable<AnnotationItem> GetAnnotationItems(string fileName, int pageIndex)
        {
            return PixImageAnnotationStorage.Load(fileName, pageIndex).Items;
        }
    }
}
