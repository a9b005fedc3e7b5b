/*
 * Contract for a barcode decoder: the type codes it supports and how it decodes content.
 */
using System.Collections.Generic;

namespace Renrilio.Torravo.WebToolkit.Filters
{
	interface IBarcodeDecoder
	{
		IEnumerable<int> Types { get; }
		string Decode(string content);
	}

}
