using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;

namespace Renrilio.Torravo.SecurityWarning
{
    /// <summary>
    /// Class which enables AntiAliasing support for the Label
    /// </summary>
    public class AntiAliasLabel : Label
    {
        #region Constructors and Destuctors

        /// <summary>
        /// Primary Constructor
        /// </summary>
        public AntiAliasLabel()
            : base()
        {
            InitializeComponent();

            textFormat.Alignment = System.Drawing.StringAlignment.Near;

            // An ampersand in the text is measured as a literal character, not as a mnemonic
            // marker.
            textFormat.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None;

            textFormat.LineAlignment = System.Drawing.StringAlignment.Near;

            textFormat.Trimming = System.Drawing.StringTrimming.None;

            // This replaces, rather than adds to, the flags from GenericTypographic. NoWrap keeps
            // each measurement on one line, because OnPaint wraps word by word itself.
            // MeasureTrailingSpaces makes the space appended to each word count in its measured
            // width.
            textFormat.FormatFlags = System.Drawing.StringFormatFlags.MeasureTrailingSpaces |
                System.Drawing.StringFormatFlags.NoWrap | System.Drawing.StringFormatFlags.NoClip;
        }
        #endregion Constructors and Destructors

        #region Constants

        /// <summary>
        /// Registered mark drawn between the text parts
        /// </summary>
        private const string RegisteredMark = "®";

        /// <summary>
        /// Registered mark used to split the text
        /// </summary>
        private const char RegisteredMarkSeparator = '®';

        /// <summary>
        /// Separator between the words
        /// </summary>
        private const char EmptySpace = ' ';

        /// <summary>
        /// Space left after each word
        /// </summary>
        private const float RightSpace = 5f;

        #endregion

        #region Attributes

        /// <summary>
        /// Contains the format information required to 
        /// draw the text string in the definied format
        /// </summary>
        private StringFormat textFormat = new StringFormat(StringFormat.GenericTypographic);

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Methods

        /// <summary>
        /// Method to draw the text 
        /// </summary>
        /// <param name="pe">Paint-Event-Args</param>
        protected override void OnPaint(PaintEventArgs pe)
        {
            // This hint applies to every DrawString call below. The override never calls
            // base.OnPaint, so it fully replaces the Label's own text drawing. The mark font is 60
            // percent of the label font, truncated to whole points: 9 pt gives 5 pt.
            pe.Graphics.TextRenderingHint = System.Drawing.Text.
                                    TextRenderingHint.AntiAlias;

            // Split the text at the registered marks
            string[] splittedText = this.Text.Split(new char[] 
                                            {RegisteredMarkSeparator});
            // Set the font for the registered mark
            using (Font registeredMarkFont = new Font(this.Font.Name, (int)(this.Font.Size * 0.6)))
            {
                // Find the size of the registration mark
                SizeF size = pe.Graphics.MeasureString(RegisteredMark, registeredMarkFont, this.Width, textFormat);

                // Set the starting x & y cordinates as 0
                float startingXCoordinate = 0f;
                // The mark is drawn at the same top y as the words, so its smaller glyph sits
                // high, like a superscript.
                float startingYCoordinate = 0f;

                using (SolidBrush brush = new SolidBrush(this.ForeColor))
                {
                    // Splitting on the mark gives one more part than there are marks. "A®B" yields
                    // "A" and "B", and the mark is drawn after "A" only. Text without a mark is a
                    // single part and gets no mark.
                    for (int i = 0; i < splittedText.Length; i++)
                    {
                        string text = splittedText[i];
                        string[] words = text.Split(new char[] { EmptySpace });
                        foreach (string word in words)
                        {
                            // Leading, trailing or repeated spaces produce empty entries, which
                            // are skipped.
                            if (word.Length != 0)
                            {
                                // Set the word to be printed. Reserving 
                                // the space at the end
                                string textToPrint = word + " ";
                                // Get the size of the text 
                                SizeF wordSize = pe.Graphics.MeasureString(textToPrint, this.Font, this.Width, textFormat);

                                // If the next word's width is greater than the  
                                // available width then start the next line
                                if (startingXCoordinate > 0 && wordSize.Width + startingXCoordinate >= this.Width)
                                {
                                    // The test uses the width including the trailing space. A line
                                    // advances by the height of the word that triggered the wrap.
                                    // A word wider than the whole label still starts a new line,
                                    // unless the line is empty, and is not broken further.
                                    startingXCoordinate = 0;
                                    startingYCoordinate += wordSize.Height;
                                }
                                // The word is drawn without its trailing space, which only
                                // reserves room. Each step advances by that measured space plus
                                // RightSpace.
                                pe.Graphics.DrawString(word, this.Font, brush, startingXCoordinate, startingYCoordinate);
                                // Increase the starting 
                                // Cordinate by the text width
                                startingXCoordinate += wordSize.Width + RightSpace;
                            }
                        }
                        // Reducing the gap space introduced at last
                        startingXCoordinate -= RightSpace;

                        // If the index is at the last index (no need to
                        // add the registration mark at the last occurrence)
                        if (i != splittedText.Length - 1)
                        {
                            // RightSpace was taken back after the last word, so the mark follows
                            // that word's trailing space. The mark is not checked against the
                            // width and never wraps. A part with no words, as when the text starts
                            // with the mark, leaves the cursor at minus RightSpace.
                            pe.Graphics.DrawString(RegisteredMark, registeredMarkFont, brush, startingXCoordinate, startingYCoordinate);
                        }

                        // Increase the starting Cordinate by the registration mark width
                        startingXCoordinate += size.Width + RightSpace;
                    }
                }
            }
        }

        /// <summary>
        /// Overridden Dispose method
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                textFormat.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion Component Designer generated code

        #endregion Methods
    }
}
