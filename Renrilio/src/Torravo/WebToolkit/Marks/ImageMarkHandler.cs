/*
 * Handles image marks by converting the WPF bitmap carried in a DIB block into a GDI+ bitmap and
 * storing it in the image annotation's image item.
 */
using System.Windows.Media.Imaging;
using PixTools.Annotation;
using System.Windows;
using System.Windows.Media;

namespace Renrilio.Torravo.WebToolkit.Marks
{
    internal class ImageMarkHandler : AnnotationMarkHandlerBase
    {
        public override void OnOIDib(object values)
        {
            var bitmap = (BitmapSource)values;

            var image = (PixTools.Annotation.ImageAnnotation)Annotation;

            var itemImage = image.Image;

            // The image item is changed and then assigned back to the annotation, which is how the
            // new bitmap is stored on it.
            itemImage.Image = BitmapFromSource(bitmap);

            image.Image = itemImage;
        }

        private System.Drawing.Bitmap BitmapFromSource(BitmapSource bitmapsource)
        {
            FormatConvertedBitmap formattedBitmap = new FormatConvertedBitmap();

            formattedBitmap.BeginInit();
            formattedBitmap.Source = bitmapsource;
            // Bgra32 has the same byte order in memory as GDI+ Format32bppArgb, so pixels copy
            // across without reordering.
            formattedBitmap.DestinationFormat = PixelFormats.Bgra32;
            formattedBitmap.EndInit();

            // copy to a drawing bitmap
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(formattedBitmap.PixelWidth, 
                                                               formattedBitmap.PixelHeight, 
                                                               System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size),
                                                                     System.Drawing.Imaging.ImageLockMode.WriteOnly,
                                                                     System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // Int32Rect.Empty copies the whole image, and the GDI+ stride is used so row padding
            // matches: a 100x50 image gives stride 400 and a 20000-byte buffer. The returned
            // bitmap is not disposed here.
            formattedBitmap.CopyPixels(Int32Rect.Empty, data.Scan0, data.Height * data.Stride, data.Stride);
            bitmap.UnlockBits(data);

            return bitmap;
        }
    }
}
