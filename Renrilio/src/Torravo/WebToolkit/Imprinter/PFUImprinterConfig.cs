/*
 * PFU imprinter settings on the same ImprinterHelper path as the other configurations.
 * TranslateEndorserString swaps tokens for PFU codes and rejects, with a traced InvalidArgument
 * exception, any result whose counted width passes 40 or that is empty. InitializeTags runs only
 * the shared endorser-source handling. The Length values, not the code strings, drive the width
 * check.
 */
using System.Collections.Generic;
using PixTools.PixScan;
using PixTools.PixCore;

namespace Renrilio.Torravo.WebToolkit.Imprinter
{
	public class PFUImprinterConfig : IImprinterConfig
	{
		private CounterDigits ImprinterCounter;
		public Dictionary<string, TokenCode> TokenConverter;

		public PFUImprinterConfig()
		{
			ImprinterCounter.High = 8;
			ImprinterCounter.Low = 3;
			TokenConverter = new Dictionary<string, TokenCode>();
            TokenConverter.Add(@"%C3%", new TokenCode(@"%8S", 8));
            // "Page #" counts 6 - 1 + 8 = 13 and keeps "#" unchanged.
            TokenConverter.Add(@"#", new TokenCode(@"#", 8));
            TokenConverter.Add(@"%D2%", new TokenCode(@"%3-Y", 8));
            TokenConverter.Add(@"%D5%", new TokenCode(@"%2-Y", 10));
            TokenConverter.Add(@"%D8%", new TokenCode(@"%0-Y", 10));
            // Both time tokens become "%T" and are counted 8 wide, so they print the same code.
            TokenConverter.Add(@"%T12%", new TokenCode(@"%T", 8));
            TokenConverter.Add(@"%T13%", new TokenCode(@"%T", 8));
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
				throw(new Renrilio.Torravo.WebCaptureInterfaces.ISISWebException(Renrilio.Torravo.WebCaptureInterfaces.ISISWebErrorCode.InvalidArgument));
			}
			return translatedString;
		}

		public void InitializeTags(ScanDriver driver, Renrilio.Torravo.WebCaptureInterfaces.HostConfiguration configuration)
		{
			ImprinterHelper helper = new ImprinterHelper();
			// The empty action keeps the shared call order: endorser source first, then nothing
			// model-specific.
			helper.InitializeTags(driver, () =>
			{
				// No specific settings required for PFU Model.
			});
		}
		#endregion

	}
}
