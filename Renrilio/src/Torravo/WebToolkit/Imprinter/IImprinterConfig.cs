/*
 * Contract for imprinter setup: translating an endorser string and setting up scan driver tags
 * from the host configuration.
 */
using PixTools.PixDialogs;
using PixTools.PixScan;
using Renrilio.Torravo.WebCaptureInterfaces;


namespace Renrilio.Torravo.WebToolkit.Imprinter
{
    public interface IImprinterConfig
    {
        string TranslateEndorserString(string impString);
        void InitializeTags(ScanDriver driver, HostConfiguration hostConfiguration);
    }
}
