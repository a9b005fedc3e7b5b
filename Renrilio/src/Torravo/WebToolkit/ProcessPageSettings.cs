/*
 * Plain data holder grouping per-page processing options: job and image identifiers, output file
 * type and compression, rotation, brightness, contrast, size and filters. It has no behavior, so
 * defaults and checks rest with the code that fills and reads it.
 */
using PixTools;
using PixTools.PixIp;
using PixTools.PixCore;
using PixTools.PixImaging;
using PixTools.PixScan;
using Renrilio.Torravo.WebCaptureInterfaces;

namespace Renrilio.Torravo.WebToolkit
{
    internal class ProcessPageSettings
    {
        public string ScanJobID { get; set; }
        public string ImageNumberOrID { get; set; }
        public bool ConvertToBinary { get; set; }
        public FileType FileType { get; set; }
        public ImageCompression ImageCompression { get; set; }
        public ImageRotation Rotation { get; set; }
        public int Brightness { get; set; }
        public int Contrast { get; set; }
        public uint Width { get; set; }
        public uint Height { get; set; }
        public bool TemporaryExtension { get; set; }
        public FilterSettings Filters { get; set; }
    }
}
