// Stand-in for the imaging SDK's shared types: enums, Rational, replaceable I/O, exceptions, registration.
using System;
using System.IO;

namespace PixTools
{
    /// <summary>File types; the numbers are those of the toolkit's FileType, so a cast carries one into the other.</summary>
    public enum PixFileType { Undefined = 0, Bmp = 0x00010000, Tiff = 0x00030000, Gif = 0x00040000, Jpeg = 0x000B0000, Pdf = 0x00100000, Png = 0x00130000, Jpeg2000 = 0x00140000 }

    /// <summary>Page orientation, 1..8; Left/Bottom/Right turn a page by 90/180/270 degrees clockwise.</summary>
    public enum PixOrientation
    {
        Orientation0 = 1, Orientation90, Orientation180, Orientation270,
        AntialiasOrientation0, AntialiasOrientation90, AntialiasOrientation180, AntialiasOrientation270,
        Left = Orientation90, Bottom = Orientation180, Right = Orientation270
    }

    public class PixException : Exception
    {
        public PixException(string message) : base(message) { }
        public PixException(string message, Exception inner) : base(message, inner) { }
    }

    public class PixNotSupportedTagException : PixException
    {
        public PixNotSupportedTagException(string message) : base(message) { }
    }

    public class PixCantOpenFileException : PixException
    {
        public PixCantOpenFileException(string message, Exception inner = null) : base(message, inner) { }
    }

    public static class PixRegister
    {
        /// <summary>Folder of the PixTools assembly; the toolkit looks for scanner licence files (*.ccl) there.</summary>
        public static string PixtranDir { get; private set; } = Path.GetDirectoryName(typeof(PixRegister).Assembly.Location);

        /// <summary>Registers the calling product; the stand-in has no native driver set to load from the folders.</summary>
        public static bool Register(string productCode, string commonFolder, string driverFolder)
        {
            return true;
        }
    }
}

namespace PixTools.PixCore
{
    public struct Rational
    {
        public Rational(int numerator, int denominator) { Numerator = numerator; Denominator = denominator; }
        public int Numerator { get; set; }
        public int Denominator { get; set; }
        public static explicit operator double(Rational r) { return r.Denominator == 0 ? 0 : (double)r.Numerator / r.Denominator; }
        public static explicit operator float(Rational r) { return (float)(double)r; }
        public override string ToString() { return Numerator + "/" + Denominator; }
    }

    public enum PixFileAccess { Read = 1, Write = 2, ReadWrite = 3 }

    public enum PixFileShare { None = 0, Read = 1, Write = 2, ReadWrite = 3 }

    /// <summary>Byte-level file access that the SDK uses instead of the file system when one is given.</summary>
    public interface IReplaceableIO
    {
        object Create(string fileName, PixFileType type);
        object Open(string fileName, PixFileType type, PixFileAccess fileAccess, PixFileShare shareMode);
        bool Close(object file);
        bool Unlink(string fileName);
        int Read(object file, byte[] buffer, int count);
        int Seek(object file, int offset, SeekOrigin origin);
        bool Write(object file, byte[] buffer);
        string NormalizeFileName(string fileName);
    }
}

// Namespaces the toolkit imports without using a type from them.
namespace PixTools.PixCore.Exceptions { public static class NamespaceMarker { } }
namespace PixTools.PixCore.Tags { public static class NamespaceMarker { } }
namespace PixTools.PixCore.FileSupport { public static class NamespaceMarker { } }
namespace PixTools.PixToolsResources { public static class NamespaceMarker { } }
namespace PixTools.Dialogs { public static class NamespaceMarker { } }
namespace PixTools.PixDialogs { public static class NamespaceMarker { } }
