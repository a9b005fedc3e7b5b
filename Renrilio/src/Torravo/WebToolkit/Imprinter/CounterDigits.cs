namespace Renrilio.Torravo.WebToolkit.Imprinter
{
	/// <summary>
	/// Provides a struct to store the Low and High counter digits for EndorserString processing.
	/// </summary>

	public struct CounterDigits
	{
		/// <summary>
		/// Constructor chains to this() so the auto-property backing fields are assigned before
		/// use.
		/// </summary>
		private CounterDigits(int low, int high)
			: this()
		{
			this.Low = low;
			this.High = high;
		}
		public int Low { get; set; }
		public int High { get; set; }
	}

}
