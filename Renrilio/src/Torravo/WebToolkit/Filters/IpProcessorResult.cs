using PixTools;

namespace Renrilio.Torravo.WebToolkit.Filters
{
    /// <summary>
    /// Image and filter results of one filter run.
    /// </summary>
    internal class IpProcessorResult
    {
        public PixImage Image { get; set; }

        public FilterResult[] FiltersResults { get; set; }
    }
}
