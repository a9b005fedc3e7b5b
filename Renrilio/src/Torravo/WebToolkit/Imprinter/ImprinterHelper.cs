using PixTools.PixCore;
using PixTools.PixScan;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Renrilio.Torravo.WebToolkit.Imprinter
{
	/// <summary>
	/// Replacement text and the number of characters it prints on the page.
	/// </summary>
	public class TokenCode
    {
		public string Value { get; set; }
		public int Length { get; set; }
		public TokenCode(string val, int len)
        {
			Value = val;
			Length = len;
        }
    }

	internal class ImprinterHelper
	{
		private const int TAG_ENDORSER_INDEX_PHYSICAL = 1;
		private const int TAG_ENDORSER_METHOD_PHYSICAL = 0;
		private const int TAG_ENDORSER_PRINT_CUSTOM = 1;
		/// <summary>
		/// Matches "%C", "%D" or "%T" with one or two digits and a closing "%", or a lone "#";
		/// matches not in a converter are left as they are.
		/// </summary>
		public const string RegExPattern = @"%[CDT]\d{1,2}%|#";
		internal const int MaxEndorserStringLen = 40;

		public void GetTokenLen(string impString, Dictionary<string, TokenCode> tokenConverter, out int inputTokenLen, out int translatedTokenLen)
		{
			inputTokenLen = 0;
			translatedTokenLen = 0;
			// Every occurrence is counted, so a token used twice adds its width twice.
			Match m = Regex.Match(impString, RegExPattern);
			while (m.Success)
			{
				TokenCode val;
				if (tokenConverter.TryGetValue(m.Value, out val))
                {
					inputTokenLen += m.Value.Length;
					translatedTokenLen += val.Length;
                }
				m = m.NextMatch();
			}
		}

		public string TranslateTokens(string inputImpString, Dictionary<string, TokenCode> tokenConverter)
        {
			string endorserStr = inputImpString;
			int shift = 0;
			Match m = Regex.Match(endorserStr, RegExPattern);
			while (m.Success)
			{
				TokenCode val;
				if (tokenConverter.TryGetValue(m.Value, out val))
				{
					// Each match is replaced at its own place, so a code that contains a token
					// (such as "#") is not expanded again.
					endorserStr = endorserStr.Remove(m.Index + shift, m.Length).Insert(m.Index + shift, val.Value);
					shift += val.Value.Length - m.Length;
				}
				m = m.NextMatch();
			}
			return endorserStr;
		}

		public string TranslateString(string inputImpString, Dictionary<string, TokenCode> tokenConverter)
		{
			string endorserStr = string.Empty;

			int substitutionTokensLen;
			int translatedTokenLen;

			GetTokenLen(inputImpString, tokenConverter, out substitutionTokensLen, out translatedTokenLen);

			// Compute the translated string length = size of input string - size of input tokens + size of new tokens.
			int finalStringLen = translatedTokenLen + (inputImpString.Length - substitutionTokensLen);

			// Make sure that translated string cannot be more than 40.
			if (finalStringLen <= MaxEndorserStringLen)
			{
				// Empty string is the failure signal for callers, so nothing is translated when
				// over 40.
				endorserStr = TranslateTokens(inputImpString, tokenConverter);
			}
			return endorserStr;
		}

		/// <summary>
		/// Checks for imprinters of type "Physical".
		/// Physical Imprinters are color-specific (those that use ink).
		/// </summary>
		/// <param name="driver">Instance of class (type of scanner).</param>
		/// <returns>Reference to notify client code if imprinter is physical.</returns>
		public bool CheckPhysicalImprinter(ScanDriver driver)
		{
			bool isPhysical = false;

			// The index tag is checked first; the method tag is consulted only when the driver has
			// no index tag.
			if (driver.TagExists(TagId.TAG_ENDORSER_INDEX) == true)
			{
				IChoiceItem choice = driver.GetChoice(TagId.TAG_ENDORSER_INDEX);
				foreach (int value in choice.Values)
				{
					if (value == ImprinterHelper.TAG_ENDORSER_INDEX_PHYSICAL)
					{
						isPhysical = true;
						break;
					}
				}
			}
			else if (driver.TagExists(TagId.TAG_ENDORSER_METHOD) == true)
			{
				IChoiceItem choice = driver.GetChoice(TagId.TAG_ENDORSER_METHOD);
				foreach (int value in choice.Values)
				{
					if (value == ImprinterHelper.TAG_ENDORSER_PRINT_CUSTOM)
					{
						isPhysical = true;
						break;
					}
				}
			}
			return isPhysical;
		}

		public void InitializeTags(ScanDriver driver, Action driverSpecificAction)
        {
			int PRINT_NEGATIVE = 0;
			int PRINT_POSITIVE = 1;

			// Only sources 2 and 3 change tags; any other value leaves them as the driver has
			// them.
			if (driver.TagExists(TagId.TAG_ENDORSER_SOURCE) == true)
			{
				ITag endorserSource = driver.GetTag(TagId.TAG_ENDORSER_SOURCE);
				if (endorserSource != null)
				{
					int value = (int)endorserSource.Value;

					// Endorser source 2 selects the physical imprinter; 3 also requires the print side to be reset.
					switch (value)
					{
						case 2:
							driver.SetTag(new TagInt(TagId.TAG_ENDORSER_INDEX, PRINT_POSITIVE));
							break;

						case 3:
							if (driver.TagExists(TagId.TAG_ENDORSER_PRINTSIDE) == true)
							{
								ITag printSide = driver.GetTag(TagId.TAG_ENDORSER_PRINTSIDE);
								if (printSide != null)
								{
									driver.SetTag(new TagInt(TagId.TAG_ENDORSER_PRINTSIDE, PRINT_NEGATIVE));
									driver.SetTag(new TagInt(TagId.TAG_ENDORSER_INDEX, 0));
								}
							}
							else
							{
								driver.SetTag(new TagInt(TagId.TAG_ENDORSER_INDEX, PRINT_POSITIVE));
							}
							break;
					}
                }
            }
			// Called whether or not the source tag exists, so the family settings always follow
			// the shared ones.
			driverSpecificAction();
		}
    }

}
