using System;

namespace Renrilio.Torravo.WebToolkit.Json {
	/// <summary>
	/// Marks a web method whose JSON reply can be wrapped for JSONP; Callback names the query
	/// parameter holding the callback function.
	/// </summary>
	[System.AttributeUsage(AttributeTargets.Method)]
	public class JSONPBehavior : Attribute {
		public string Callback { get; set; }
		public JSONPBehavior() {
			Callback = "";
		}
	}
}
