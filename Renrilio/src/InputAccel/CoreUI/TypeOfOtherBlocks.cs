using Renrilio.InputAccel.CoreUI;
using Renrilio.InputAccel.Formats;

namespace Renrilio.InputAccel.CoreUI
{
	/// <summary>
	/// Types of named blocks found inside marks. The values follow declaration order, so inserting
	/// an entry renumbers every entry after it.
	/// </summary>
	public enum TypeOfOtherBlocks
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
		/// DPI block (int).
		/// </summary>
		PXDpi,

		///<summary>
		/// Image size block (sizef).
		/// </summary>
		PXImageSize,

		///<summary>
		/// Image data block (byte[]).
		/// </summary>
		OIAnnotData,

		///<summary>
		/// Filename block (string).
		/// </summary>
		OIFileName,

		///<summary>
		/// BMP image block (byte[]).
		/// </summary>
		OIDib,

		///<summary>
		/// OIGroup block (string).
		/// </summary>
		OiGroup,

		///<summary>
		/// OIUGroup block (string).
		/// </summary>
		OIUGroup,

		/// <summary>
		/// OIIndex block (int).
		/// </summary>
		OIIndex,

		/// <summary>
		/// OIText block (string).
		/// </summary>
		OIText,

		/// <summary>
		/// OIUText block (string).
		/// </summary>
		OIUText,

		/// <summary>
		/// PXRoundRect block (sizef).
		/// Holds the horizontal and vertical radius of a rectangle.
		/// </summary>
		PXRoundRect,

		/// <summary>
		/// PXFill block (int).
		/// </summary>
		PXFill,

		/// <summary>
		/// PXFrame block (int).
		/// </summary>
		PXFrame,

		/// <summary>
		/// PXFrameDash block (int).
		/// </summary>
		PXFrameDash,

		/// <summary>
		/// PXNoFill block (null).
		/// </summary>
		PXNoFill,

		/// <summary>
		/// PXNoFrame block (null).
		/// </summary>
		PXNoFrame,

		/// <summary>
		/// PXData block for arrow lines (PointF[]).
		/// </summary>
		PXData,

		/// <summary>
		/// PXIsPolyline block (null).
		/// When this block is present the line drawn should pass thru the given points.
		/// It is absent for arrows.
		/// </summary>
		PXIsPolyline,

		/// <summary>
		/// PXIsClosed block (null).
		/// When it exists the lines will be joined and a filled region may be drawn.
		/// It is absent for arrows.
		/// </summary>
		PXIsClosed,

		/// <summary>
		/// PXImageAdjust block (ImageAdjust[3]).
		/// </summary>
		PXImageAdjust,

		/// <summary>
		/// PXImageMask block.
		/// </summary>
		PXImageMask,

		/// <summary>
		/// PXImageTransparencyColor block.
		/// </summary>
		PXImageTransparencyColor,

        /// <summary>
        /// PXImageArrowHead block
        /// </summary>
        PXImageArrowHead,

        /// <summary>
        /// PXImageArrowTail block
        /// </summary>
        PXImageArrowTail,

        /// <summary>
        /// Text Spacing block (int)
        /// </summary>
        PXTextSpacing,

        /// <summary>
        ///Tabs block (float[])
        /// </summary>
        PXTabs,

        /// <summary>
        ///Insert cursor position block (sizeInt)
        /// </summary>
        PXInsertPosition,

        /// <summary>
        /// Scroll position block (sizeInt)
        /// </summary>
        PXScrollPosition,

        /// <summary>
        /// Popup type block (boolean)
        /// </summary>
        PXPopup,

        /// <summary>
        /// Caption block (string)
        /// </summary>
        PXCaption,

        /// <summary>
        /// Unicode caption block (string)
        /// </summary>
        PXUCaption,

        /// <summary>
        /// Popup caption block (string)
        /// </summary>
        PXPopCaption,

        /// <summary>
        /// Unicode popup caption block (string)
        /// </summary>
        PXUPopCaption,

        /// <summary>
        /// Font block (string)
        /// </summary>
        PXFont,

        /// <summary>
        /// Caption Font block (string)
        /// </summary>
        PXCaptionFont,

        /// <summary>
        /// Popup Background color block (int)
        /// </summary>
        PXPopupBackground,

        /// <summary>
        /// Text Mirror block (null)
        /// </summary>
        PXTextMirror,

        /// <summary>
        /// Marks a box shape.
        /// </summary>
        PXIsBox,

        /// <summary>
        /// Text justification.
        /// </summary>
        PXTextJustification,

        /// <summary>
        /// Caption information.
        /// </summary>
        PXCaptionInfo,

        /// <summary>
        /// Text orientation.
        /// </summary>
        PXTextOrientation,

        /// <summary>
        /// Text ascent.
        /// </summary>
        PXTextAscent,

        /// <summary>
        /// Arrow head image in the PT block form, handled by OnPTImageArrowHead.
        /// </summary>
        PTImageArrowHead,

        /// <summary>
        /// Arrow tail image in the PT block form, handled by OnPTImageArrowTail.
        /// </summary>
        PTImageArrowTail,

        /// <summary>
        /// Vertical alignment of text.
        /// </summary>
        PTTextVerticalAlignment,

        /// <summary>
        /// When this block is present the line should be closed.
        /// </summary>
        PtLineClosed,

        /// <summary>
        /// Marks a line shape.
        /// </summary>
        PTIsLine,

        /// <summary>
        /// Image transparency color in the PT block form.
        /// </summary>
        PTImageTransparencyColor,

        /// <summary>
        /// The arrow tip is filled.
        /// </summary>
        PTArrowFill,

        /// <summary>
        /// The arrow tip is not filled.
        /// </summary>
        PTNoArrowFill,

        /// <summary>
        /// Rounded rectangle for a highlight.
        /// </summary>
        PXHighlightRoundRect,

        /// <summary>
        /// Frame of a highlight.
        /// </summary>
        PXHighlightFrame,

        /// <summary>
        /// Dash style of a highlight frame.
        /// </summary>
        PXHighlightFrameDash,

        /// <summary>
        /// A highlight drawn without a frame.
        /// </summary>
        PXHighlightNoFrame,

        /// <summary>
        /// Arrow block. Its content is not described in the shown code.
        /// </summary>
        PTArrowSH,

        /// <summary>
        /// Extra data handled by OnNVCExtra.
        /// </summary>
        NVCExtra

    }
}
