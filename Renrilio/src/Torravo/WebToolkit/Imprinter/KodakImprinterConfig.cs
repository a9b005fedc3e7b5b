/*
 * Kodak imprinter settings: a table that turns generic endorser tokens into Kodak codes, and a tag
 * setup step. TranslateEndorserString passes the string to ImprinterHelper.TranslateString, which
 * sizes the result by each token's Length rather than by its code's length and yields an empty
 * string when that total exceeds 40. An empty or whitespace result is traced and rejected with
 * InvalidArgument. InitializeTags runs the helper's shared endorser-source handling, then the
 * Kodak step.
 */
using System.Collections.Generic;
using PixTools.PixScan;
using PixTools.PixCore;

namespace Renrilio.Torravo.WebToolkit.Imprinter
{
	public class KodakImprinterConfig : IImprinterConfig
	{
		private CounterDigits ImprinterCounter;
		public Dictionary<string, TokenCode> TokenConverter;

		public KodakImprinterConfig()
        {
			ImprinterCounter.High = 9;
			ImprinterCounter.Low = 1;
			TokenConverter = new Dictionary<string, TokenCode>();
            // "Batch %C3%" counts 10 - 4 + 9 = 15 and becomes "Batch %S". Tokens that match the
            // pattern but have no key here, such as "%D3%", stay literal.
            TokenConverter.Add(@"%C3%", new TokenCode(@"%S", 9));
            TokenConverter.Add(@"#", new TokenCode(@"#", 9));
            TokenConverter.Add(@"%D2%", new TokenCode(@"%2-Y", 8));
            TokenConverter.Add(@"%D5%", new TokenCode(@"%5-Y", 10));
            TokenConverter.Add(@"%D8%", new TokenCode(@"%1-Y", 10));
            TokenConverter.Add(@"%T12%", new TokenCode(@"%2T", 6));
            TokenConverter.Add(@"%T13%", new TokenCode(@"%1T", 5));
		}

		#region IImprinterConfig Members

		public string TranslateEndorserString(string impString)
        {
			ImprinterHelper helper = new ImprinterHelper();
			string translatedString = helper.TranslateString(impString, TokenConverter);
			// Empty or whitespace-only input also lands here.
			if (string.IsNullOrWhiteSpace(translatedString))
			{
                WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Error, 1,
                                            string.Format("Endorser string {0} has exceeded maximum width of 40 characters.", impString));
				throw(new Renrilio.Torravo.WebCaptureInterfaces.ISISWebException(Renrilio.Torravo.WebCaptureInterfaces.ISISWebErrorCode.InvalidArgument));
			}
			return translatedString;
		}

		public void InitializeTags(ScanDriver driver, Renrilio.Torravo.WebCaptureInterfaces.HostConfiguration configuration)
        {
			ImprinterHelper helper = new ImprinterHelper();
			helper.InitializeTags(driver, () =>
			{
				// Runs after the shared endorser-source step.
				if (driver.TagExists(TagId.TAG_ENDORSER_METHOD) == true)
				{
					driver.SetTag(new TagInt(TagId.TAG_ENDORSER_METHOD, 1));
				}
			});
		}
		#endregion
	}
}
