// Stand-in for the imaging SDK's file reading settings: how PDF pages are turned into images on import.
namespace PixTools.PixScan
{
    /// <summary>Off: take each page's one image; On: take it, or render pages that hold no single image; Enforce: render every page.</summary>
    public enum PixPDFRendering { Off, On, Enforce }

    public struct PDFRenderingSettings
    {
        public PixPDFRendering Rendering { get; set; }
        /// <summary>Rendering resolution in dpi.</summary>
        public int Resolution { get; set; }
        /// <summary>Render at the resolution of the page's image, where it has one.</summary>
        public bool DetectPageResolution { get; set; }
    }

    public static class ReadFileDriver
    {
        /// <summary>Process-wide; read, change and write back as a whole.</summary>
        public static PDFRenderingSettings PDFRendering { get; set; } = new PDFRenderingSettings { Rendering = PixPDFRendering.On, Resolution = 150 };
    }
}
