/*
 * Panasonic imprinter settings: a table from generic endorser tokens to Panasonic codes with their
 * counted widths, used by ImprinterHelper.TranslateString. A translation whose counted width
 * exceeds 40, or that is empty or whitespace, is traced and rejected with InvalidArgument.
 * InitializeTags finishes by setting TAG_ENDORSE to 1 when the driver has it.
 */
using System.Collections.Generic;
using PixTools.PixScan;
using PixTools.PixCore;

namespace Renrilio.Torravo.WebToolkit.Imprinter
{
	public class PanasonicImprinterConfig : IImprinterConfig
	{
		private CounterDigits ImprinterCounter;
		public Dictionary<string, TokenCode> TokenConverter;

		public PanasonicImprinterConfig()
		{
			ImprinterCounter.High = 7;
			ImprinterCounter.Low = 1;
			TokenConverter = new Dictionary<string, TokenCode>();
            // The counter and "#" share the code "%0#". Because each match is replaced in place,
            // the "#" inside an inserted "%0#" is not translated again. "No %C3%" counts 7 - 4 + 7
            // = 10 and becomes "No %0#".
            TokenConverter.Add(@"%C3%", new TokenCode(@"%0#", 7));
            TokenConverter.Add(@"#", new TokenCode(@"%0#", 7));
            TokenConverter.Add(@"%D2%", new TokenCode(@"%3d", 8));
            // "%D5%" and "%D8%" give the same code "%2d", each counted 10 wide.
            TokenConverter.Add(@"%D5%", new TokenCode(@"%2d", 10));
            TokenConverter.Add(@"%D8%", new TokenCode(@"%2d", 10));
            TokenConverter.Add(@"%T12%", new TokenCode(@"%2t", 8));
            TokenConverter.Add(@"%T13%", new TokenCode(@"%1t", 5));
		}

		#region IImprinterConfig Members

		public string TranslateEndorserString(string impString)
		{
			ImprinterHelper helper = new ImprinterHelper();
			string translatedString = helper.TranslateString(impString, TokenConverter);

			if (string.IsNullOrWhiteSpace(translatedString))
			{
                WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Error, 1,
                                            string.Format("Endorser string {0} has exceeded maximum width of 40 characters.", impString));
				throw (new Renrilio.Torravo.WebCaptureInterfaces.ISISWebException(Renrilio.Torravo.WebCaptureInterfaces.ISISWebErrorCode.InvalidArgument));
			}
			return translatedString;
		}

		public void InitializeTags(ScanDriver driver, Renrilio.Torravo.WebCaptureInterfaces.HostConfiguration configuration)
		{
			ImprinterHelper helper = new ImprinterHelper();
			helper.InitializeTags(driver, () =>
			{
				// Runs after the shared endorser-source step in ImprinterHelper.InitializeTags.
				if (driver.TagExists(TagId.TAG_ENDORSE) == true)
				{
					driver.SetTag(new TagInt(TagId.TAG_ENDORSE, 1));
				}
			});
		}
		#endregion

	}
}
