/*
 * Supplies imprinter settings for drivers the factory routes here. The constructor fills a table
 * that maps this program's endorser tokens to device token codes, and each instance fills it once.
 * TranslateEndorserString passes a string and that table to ImprinterHelper. InitializeTags
 * enables pre- and post-imprint tags from the host configuration.
 */
using PixTools.PixCore;
using PixTools.PixScan;

using Renrilio.Torravo.WebCaptureInterfaces;

namespace Renrilio.Torravo.WebToolkit.Imprinter
{
    public class CanonImprinterConfig : IImprinterConfig
    {
        CounterDigits ImprinterCounter;
        public System.Collections.Generic.Dictionary<string, TokenCode> TokenConverter;

        public CanonImprinterConfig()
        {
            // initialize counter values
            ImprinterCounter.High = 9;
            ImprinterCounter.Low = 1;

            // map our tokens to the imprinter tokens
            TokenConverter = new System.Collections.Generic.Dictionary<string, TokenCode>();
            // Dictionary.Add throws on a repeated key, so every token string here must be unique;
            // different tokens may share a code, as "%C3%" and "#" both yield "<C>", and "%D2%"
            // and "%D8%" both yield "<MDY>".
            TokenConverter.Add("%C3%", new TokenCode("<C>", 9)); // Counter3
            TokenConverter.Add("#", new TokenCode("<C>", 9));
            TokenConverter.Add("%D2%", new TokenCode("<MDY>", 10)); // dated short (M/D/Y)
            TokenConverter.Add("%D5%", new TokenCode("<YMD>", 10)); // dated short (Y-M-D)
            TokenConverter.Add("%D8%", new TokenCode("<MDY>", 10)); // dated banking (M/D/Y)
            TokenConverter.Add("%T12%", new TokenCode("<TIME>", 8)); // time (hh:mm:ss)
            TokenConverter.Add("%T13%", new TokenCode("<TIME>", 8)); // continental time (hh:mm:ss)
        }

        public string TranslateEndorserString(string impString)
        {
            // convert tokens  
            var helper = new ImprinterHelper();
            var translatedString = helper.TranslateString(impString, TokenConverter);

            // A null, empty or whitespace result from the helper is treated as failure: it is
            // traced with the input string and raised as an InvalidArgument exception, so callers
            // never get a blank string back.
            if (string.IsNullOrWhiteSpace(translatedString))
            {
                WebToolkit.WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Error, 1,
                                                           $"Endorser string {impString} has exceeded maximum width of 40 characters.");
                throw new ISISWebException(ISISWebErrorCode.InvalidArgument);
            }

            return translatedString;
        }

        /// <summary>
        /// initializes imprinter tags
        /// </summary>
        /// <param name="driver"></param>
        /// <param name="hostConfiguration"></param>
        public void InitializeTags(ScanDriver driver, HostConfiguration hostConfiguration)
        {
            var helper = new ImprinterHelper();

            // The tag writes run inside the delegate handed to the helper; each SetTag is guarded
            // by TagExists, so a driver lacking a tag skips that step instead of failing.
            helper.InitializeTags(driver, delegate
            {
                //setup pre-imprint (if enabled) 
                if (hostConfiguration.PreImprinterEnabled && driver.TagExists(TagId.ImgPreImprinterEnable))
                {
                    driver.SetTag(new TagInt(TagId.ImgPreImprinterEnable, 1));
                }

                // setup post-imprint (if enabled) 
                if (hostConfiguration.PostImprinterEnabled && driver.TagExists(TagId.IcbIsisImprinter))
                {
                    // Enabling post-imprint also sets the pre-imprint enable tag when it exists,
                    // even if PreImprinterEnabled is false.
                    driver.SetTag(new TagInt(TagId.IcbIsisImprinter, 1));

                    if (driver.TagExists(TagId.ImgPreImprinterEnable))
                    {
                        driver.SetTag(new TagInt(TagId.ImgPreImprinterEnable, 1));
                    }
                }
            });
        }
    }
}
