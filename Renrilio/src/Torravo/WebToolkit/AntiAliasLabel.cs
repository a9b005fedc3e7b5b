namespace Renrilio.Torravo.WebToolkit {
	/// <summary>
	/// Label class that have anti aliasing when paiting the text.
	/// </summary>
	public class AntiAliasLabel : System.Windows.Forms.Label {
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Stores the string format of the label.
		/// </summary>
		private System.Drawing.StringFormat textFormat = new System.Drawing.StringFormat(System.Drawing.StringFormat.GenericTypographic);

		/// <summary>
		/// Initializes a new instance of the AntiAliasedLabel class.
		/// </summary>
		public AntiAliasLabel() {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			textFormat.Alignment = System.Drawing.StringAlignment.Near;
			textFormat.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None;
			textFormat.LineAlignment = System.Drawing.StringAlignment.Near;
			textFormat.Trimming = System.Drawing.StringTrimming.None;
			// NoWrap and NoClip keep MeasureString to a single line, because OnPaint wraps words
			// itself. MeasureTrailingSpaces makes the measured "word " include its space.
			textFormat.FormatFlags = System.Drawing.StringFormatFlags.MeasureTrailingSpaces | System.Drawing.StringFormatFlags.NoWrap | System.Drawing.StringFormatFlags.NoClip;
		}

		/// <summary>
		/// Paints the label content.
		/// </summary>
		/// <param name="pe">Event arguments.</param>
		protected override void OnPaint(System.Windows.Forms.PaintEventArgs pe) {
			pe.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

			// Each '®' splits the text, and the mark is drawn between segments in a smaller font:
			// "A® B" gives "A" and " B".
			string[] segments = Text.Split('®');

			// The mark's font is 60% of the label font, truncated to whole points: 10pt gives 6pt.
			System.Drawing.Font trademarkFont = new System.Drawing.Font(
				Font.Name,
				(int)(Font.Size * .6)
			);
			System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(ForeColor);

			System.Drawing.SizeF trademarkSize = pe.Graphics.MeasureString("®", trademarkFont, Width, textFormat);

			float x = 0;
			float y = 0;

			for (int i = 0; i < segments.Length; i ++) {
				string[] words = segments[i].Split(' ');

				foreach (string word in words) {
					if (word.Length == 0) {
						continue;
					}

					System.Drawing.SizeF wordSize = pe.Graphics.MeasureString(word + " ", Font, Width, textFormat);

					// A word wider than the label starts a line of its own at x = 0 and runs past
					// the right edge; at x = 0 there is nothing to wrap.
					if (x > 0 && x + wordSize.Width >= Width) {
						x = 0;
						y += wordSize.Height;
					}

					pe.Graphics.DrawString(word, Font, brush, x, y);
					x += wordSize.Width + 5;
				}

				// Takes back the last 5 px gap so the mark sits against the preceding word.
				x -= 5;

				if (i != segments.Length - 1) {
					pe.Graphics.DrawString("®", trademarkFont, brush, x, y);
				}

				x += trademarkSize.Width + 5;
			}

			brush.Dispose();
			trademarkFont.Dispose();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			components = new System.ComponentModel.Container();
		}
	}
}
