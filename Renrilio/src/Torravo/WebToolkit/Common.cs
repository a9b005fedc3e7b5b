using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PixTools;
using PixTools.PixImaging;
using Renrilio.Torravo.WebCaptureInterfaces;

namespace Renrilio.Torravo.WebToolkit
{
    /// <summary>
    /// Shared helpers of the toolkit: the storage folders and file names, the conversions between the
    /// toolkit's and the imaging SDK's enums, the UI thread, job threads and hashes.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Kind of a page file: the page as scanned or imported, the page with its annotations
        /// applied, or one processing step made from a source file.
        /// </summary>
        public enum ImageFileKind
        {
            Original,
            Processed,
            ProcessedStep
        }

        /// <summary>
        /// Part of every root folder path; ExeStart deletes a root only if it contains it.
        /// </summary>
        public static readonly string RootPathPart = Path.Combine("Renrilio", "WebToolkit");

        static string rootDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RootPathPart);

        static readonly object uiLock = new object();

        static TopMostForm topMostWindow;

        /// <summary>
        /// Compressions each file type can be saved with; the first one is taken when none fits.
        /// </summary>
        static readonly Dictionary<FileType, ImageCompression[]> compressions = new Dictionary<FileType, ImageCompression[]>
        {
            { FileType.Tiff, new[] { ImageCompression.Lzw, ImageCompression.None, ImageCompression.G3, ImageCompression.G4, ImageCompression.Jpeg, ImageCompression.Zip } },
            { FileType.Pdf, new[] { ImageCompression.Zip, ImageCompression.Jpeg } },
            { FileType.Jpeg, new[] { ImageCompression.Jpeg } },
            { FileType.Png, new[] { ImageCompression.Zip } }
        };

        /// <summary>
        /// Version of the toolkit, sent in every result and stamped into the settings file.
        /// </summary>
        public static Version ToolkitVersion
        {
            get { return typeof(Common).Assembly.GetName().Version; }
        }

        #region Storage

        /// <summary>
        /// Places the toolkit's storage under the given application data folder.
        /// </summary>
        /// <param name="appData">The user's application data folder; null or empty keeps the default.</param>
        public static void SetRootDirectory(string appData)
        {
            if (!string.IsNullOrEmpty(appData))
                rootDirectory = Path.Combine(appData, RootPathPart);
        }

        public static string GetRootDirectory()
        {
            return rootDirectory;
        }

        /// <summary>
        /// The settings file; its folder is created when missing.
        /// </summary>
        public static string GetSettingsFile()
        {
            Directory.CreateDirectory(rootDirectory);
            return Path.Combine(rootDirectory, "settings.xml");
        }

        public static string GetSessionStorageDirectory()
        {
            return Path.Combine(rootDirectory, "Sessions");
        }

        public static string GetSessionStorageDirectory(string sessionID)
        {
            return Path.Combine(GetSessionStorageDirectory(), sessionID);
        }

        /// <summary>
        /// The folder of a job, created when missing. It ends with a separator, so that it is a
        /// prefix of its own files only.
        /// </summary>
        public static string GetJobStorageDirectory(string sessionID, string jobID)
        {
            string directory = Path.Combine(GetSessionStorageDirectory(sessionID), jobID) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>
        /// File of a page in the job folder: "n.ext", or "multipage.ext" for the multipage file of the job.
        /// </summary>
        public static string GetInternalFilename(string sessionID, string jobID, int imageNumber, bool multipage, string extension, string source = "")
        {
            string name = multipage ? "multipage" : imageNumber.ToString(CultureInfo.InvariantCulture);
            return Path.Combine(GetJobStorageDirectory(sessionID, jobID), name + "." + extension);
        }

        /// <summary>
        /// File of a page in the job folder. An original is "n.ext"; a processed file also carries its
        /// kind and a hash of the source file, so each source gives its own processed file.
        /// </summary>
        public static string GetInternalFilename(string sessionID, string jobID, int imageNumber, ImageFileKind kind, string extension, string source = "")
        {
            string name = imageNumber.ToString(CultureInfo.InvariantCulture);
            if (kind != ImageFileKind.Original)
                name += (kind == ImageFileKind.Processed ? "_p" : "_s") + GetSHA256Hash(Encoding.UTF8.GetBytes(source ?? string.Empty)).Substring(0, 16);
            return Path.Combine(GetJobStorageDirectory(sessionID, jobID), name + "." + extension);
        }

        public static string GetJobMetadataFilename(string sessionID, string jobID, int imageNumber)
        {
            return GetInternalFilename(sessionID, jobID, imageNumber, ImageFileKind.Original, "xml");
        }

        public static string GetJobAnnotationFilename(string sessionID, string jobID, int imageNumber)
        {
            return GetInternalFilename(sessionID, jobID, imageNumber, ImageFileKind.Original, "ann");
        }

        #endregion

        #region File types and compressions

        public static string GetExtension(FileType fileType)
        {
            switch (fileType)
            {
                case FileType.Tiff:
                    return "tif";
                case FileType.Jpeg:
                    return "jpg";
                case FileType.Jpeg2000:
                    return "jp2";
                case FileType.Pdf:
                    return "pdf";
                case FileType.Png:
                    return "png";
                default:
                    throw new ISISWebException(ISISWebErrorCode.UnsupportedFileType);
            }
        }

        /// <summary>
        /// The toolkit file type of an SDK file type (same numbers); <paramref name="fallback"/> for
        /// the types the toolkit has not.
        /// </summary>
        public static FileType PixFileTypeToFileType(PixFileType pixFileType, FileType fallback = FileType.Tiff)
        {
            return pixFileType != PixFileType.Undefined && Enum.IsDefined(typeof(FileType), (int)pixFileType) ? (FileType)(int)pixFileType : fallback;
        }

        /// <summary>
        /// The toolkit compression of an SDK compression (same numbers); <paramref name="fallback"/>
        /// for the compressions the toolkit has not.
        /// </summary>
        public static ImageCompression PixCompressionToImageCompression(PixCompression pixCompression, ImageCompression fallback = ImageCompression.AutoDetect)
        {
            if (pixCompression == PixCompression.SanerenJpeg)
                pixCompression = PixCompression.Jpeg;
            return pixCompression != PixCompression.Undefined && Enum.IsDefined(typeof(ImageCompression), (int)pixCompression) ? (ImageCompression)(int)pixCompression : fallback;
        }

        public static PixCompression ImageCompressionToPixCompression(ImageCompression imageCompression)
        {
            return (PixCompression)(int)imageCompression;
        }

        /// <summary>
        /// Fills an AutoDetect file type or compression from the defaults. A compression the file type
        /// cannot hold is an InvalidArgument when asked for, and is replaced when it came from the default.
        /// </summary>
        public static void GetFileTypeAndCompression(ref FileType fileType, ref ImageCompression imageCompression,
                                                     FileType defaultFileType, ImageCompression defaultCompression)
        {
            bool asked = imageCompression != ImageCompression.AutoDetect;
            if (fileType == FileType.AutoDetect)
                fileType = defaultFileType;
            if (!asked)
                imageCompression = defaultCompression;

            ImageCompression[] allowed;
            if (!compressions.TryGetValue(fileType, out allowed))
                throw new ISISWebException(ISISWebErrorCode.UnsupportedFileType);
            if (Array.IndexOf(allowed, imageCompression) < 0)
            {
                if (asked)
                    throw new ISISWebException(ISISWebErrorCode.InvalidArgument);
                imageCompression = allowed[0];
            }
        }

        #endregion

        #region Images

        /// <summary>
        /// True if both are the same image, or have the same size, format and pixels.
        /// </summary>
        public static bool AreImagesEqual(PixImage image1, PixImage image2)
        {
            if (ReferenceEquals(image1, image2))
                return true;
            if (image1 == null || image2 == null || image1.Size != image2.Size || image1.ColorFormat != image2.ColorFormat)
                return false;

            using (Bitmap bitmap1 = image1.GetBitmap())
            using (Bitmap bitmap2 = image2.GetBitmap())
            {
                byte[] bits1 = GetBits(bitmap1), bits2 = GetBits(bitmap2);
                return bits1.SequenceEqual(bits2);
            }
        }

        static byte[] GetBits(Bitmap bitmap)
        {
            BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                byte[] bits = new byte[Math.Abs(data.Stride) * data.Height];
                Marshal.Copy(data.Scan0, bits, 0, bits.Length);
                return bits;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// Sets the scaling of a transformation. A scale factor other than 0 is taken as it is;
        /// otherwise it comes from the asked width or height. When only one of them is asked, the
        /// other side keeps the aspect ratio; when none is, the size is kept.
        /// </summary>
        public static void SetTransformScale(PixImage image, float scaleX, float scaleY, uint width, uint height, PixImageTransformer transform)
        {
            float x = scaleX != 0 ? scaleX : width != 0 ? (float)width / image.Width : 0;
            float y = scaleY != 0 ? scaleY : height != 0 ? (float)height / image.Height : x;
            if (x == 0)
                x = y;
            if (x != 0)
                transform.Scale = new PointF(x, y);
        }

        /// <summary>
        /// A copy of a bitmap embedded in this assembly under the given manifest name.
        /// </summary>
        public static Bitmap LoadBitmapFromResources(string manifestName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(manifestName))
            using (Bitmap bitmap = new Bitmap(stream))
            {
                return new Bitmap(bitmap);
            }
        }

        #endregion

        #region Threads

        /// <summary>
        /// Starts the UI thread with its message loop once; the dialog monitor watches its dialogs.
        /// </summary>
        internal static void InitUIThread(DialogMonitor dialogMonitor)
        {
            lock (uiLock)
            {
                if (topMostWindow == null)
                    topMostWindow = TopMostForm.RunUIThreadWithMessageLoop(dialogMonitor);
            }
        }

        /// <summary>
        /// The hidden top-most window of the UI thread: owner of the dialogs, and the way onto that thread.
        /// </summary>
        internal static TopMostForm GetTopMostWindow()
        {
            return topMostWindow;
        }

        /// <summary>
        /// An unstarted background thread working in the given culture.
        /// </summary>
        public static Thread CreateThread(CultureInfo cultureInfo, ParameterizedThreadStart start)
        {
            return new Thread(start) { CurrentCulture = cultureInfo, CurrentUICulture = cultureInfo, IsBackground = true };
        }

        #endregion

        /// <summary>
        /// The error code and message of an exception: its own for an ISISWebException, UnknownError otherwise.
        /// </summary>
        public static int GetStatusFromException(Exception ex, out string message)
        {
            ISISWebException isisException = ex as ISISWebException;
            message = ex.Message;
            return (int)(isisException != null ? isisException.ErrorCode : ISISWebErrorCode.UnknownError);
        }

        /// <summary>
        /// The SHA-256 hash of the data as upper-case hexadecimal text.
        /// </summary>
        public static string GetSHA256Hash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// A new GUID as 32 hexadecimal digits.
        /// </summary>
        public static string CreateDashlessGUID()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
