using Renrilio.InputAccel.CoreUI;
using Renrilio.InputAccel.Formats;

namespace Renrilio.InputAccel.CoreUI
{
    /// <summary>
    /// Mark type stored in a MarkAttributes block. Form is pinned to 12, so 11 is not used, and
    /// OCRRegion follows as 13.
    /// </summary>
    public enum TypeOfMarks
    {
        /// <summary>
        /// No mark defined.
        /// </summary>
        Unknown,

        /// <summary>
        /// Embedded image mark.
        /// </summary>
        ImageEmbedded,

        /// <summary>
        /// Not implemented.
        /// </summary>
        ImageReference,

        /// <summary>
        /// Straight arrow mark.
        /// </summary>
        StraightLine,

        /// <summary>
        /// Freehand arrow mark.
        /// </summary>
        FreehandLine,

        /// <summary>
        /// Unfilled rectangle mark.
        /// </summary>
        HollowRectangle,

        /// <summary>
        /// Filled rectangle mark.
        /// </summary>
        FilledRectangle,

        /// <summary>
        /// User-entered text mark.
        /// </summary>
        TypedText,

        /// <summary>
        /// Text from a file. Not implemented.
        /// </summary>
        TextFromFile,

        /// <summary>
        /// Text stamp mark. The converter handles it the same way as typed text.
        /// </summary>
        TextStamp,

        /// <summary>
        /// Popup note.
        /// </summary>
        AttachNote,

        /// <summary>
        /// Filled form.
        /// </summary>
        Form = 12,

        /// <summary>
        /// OCR region marking area where the OCR engine could recognize text
        /// </summary>
        OCRRegion
    }

	/// <summary>
	/// Types of default named blocks. The value OIGroup carries is compared with the NVC group
	/// marker.
	/// </summary>
	public enum TypeOfDefaultBlocks
	{
		Unknown,

		///<summary>
		/// User Data storage block (NamedBlock).
		/// The default data block can contain named blocks and default blocks.
		/// </summary>
		PXUserDataStorage,

		///<summary>
		/// Persistent User Data block (User defined data).
		/// </summary>
		PXPersistentUserData,

		///<summary>
		/// Document version block (byte[]). Ex. 4.0.4.17
		/// </summary>
		PXVersion,

		///<summary>
		/// Document DocData block (Renrilio.InputAccel.CoreUI.DocData).
		/// </summary>
		PXDocData,

		///<summary>
		/// Document DocRes block (int).
		/// </summary>
		PXDpi,

		///<summary>
		/// Document DocSize block (sizef).
		/// </summary>
		PXImageSize,

		///<summary>
		/// OIGroup block (string).
		/// </summary>
		OIGroup,

		///<summary>
		/// OIUGroup block (string).
		/// </summary>
		OIUGroup,

		/// <summary>
		/// OIIndex block [not used] (int).
		/// </summary>
		OIIndex,
	}

    /// <summary>
    /// Block kinds with fixed stored values. Changing those values would break decoding of stored
    /// data.
    /// </summary>
    public enum TypeOfMarkBlock
    {
        /// <summary>
        ///Unknown block type. Should not be used.
        /// </summary>    
        None,

        DefaultNamedBlock = 2,
        MarkAttribute = 5,
        NamedBlock = 6
    }
}
