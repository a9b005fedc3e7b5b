/*
 * Data-contract enums for image file type, compression, barcode type, color format, orientation,
 * page side and photometric value, carried in the service's requests and results. Each member has
 * an explicit number and an EnumMember attribute. In XML data contracts a member travels by its
 * name, and in JSON by its number, so renaming a member or renumbering it each changes one wire
 * form. A value that matches no member cannot be written by the XML data contract serializer.
 */
using System.Runtime.Serialization;

namespace Renrilio.Torravo.WebToolkit
{
	/// <summary>
	/// FileType values are spaced out with the low 16 bits zero rather than counted up, with
	/// AutoDetect at 0. IScanService uses this type in CreateScanJob, GetImageID, GetImageStream,
	/// GetImageStreamByID and GetMultipageID.
	/// </summary>
	[DataContract]
	public enum FileType {
        [EnumMember]
		AutoDetect = 	0x00000000	,
        [EnumMember]
		Tiff = 			0x00030000	,
        [EnumMember]
		Jpeg = 			0x000B0000	,
        [EnumMember]
		Jpeg2000 = 		0x00140000	,
        [EnumMember]
		Pdf =			0x00100000	,
        [EnumMember]
		Png =			0x00130000	,
        /// <summary>
        /// NotSupported is the only negative member.
        /// </summary>
        [EnumMember]
		NotSupported =	-1
	}

    /// <summary>
    /// Offers three choices with None at 0, whereas the IScanService image operations take a bool
    /// convertToBinary, which matches only ToBinary.
    /// </summary>
    [DataContract]
    public enum ColorFormatConvertion
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        ToBinary = 1,
        [EnumMember]
        ToGray = 2
    }

	/// <summary>
	/// The numbers are not in member order: AutoDetect is 0, None is 1, G3 through Jpeg run from 3
	/// to 6, and Zip and Jpeg2000 sit at 50013 and 50016.
	/// </summary>
	[DataContract]
	public enum ImageCompression {
        [EnumMember]
		AutoDetect	=	0,
        [EnumMember]
		None		=	1,
        [EnumMember]
		Jpeg		=	6,
        [EnumMember]
		Jpeg2000 	=	50016,
        [EnumMember]
		Zip 		=	50013,
        [EnumMember]
		Lzw			=	5,
        [EnumMember]
		G4			=	4,
        [EnumMember]
		G3			=	3
	}
	
	/// <summary>
	/// Runs without gaps from None at 0x00 to IntelligentMail at 0x2B (43), then jumps to the three
	/// reserved members at 0x61 to 0x63.
	/// </summary>
	[DataContract]
	public enum PixBarcodeType
	{
        [EnumMember]
		None					= 0x00,
        [EnumMember]
		EAN8					= 0x01,
        [EnumMember]
		EAN13					= 0x02,
        [EnumMember]
		Code39					= 0x03,
        [EnumMember]
		Code25_Interleaved		= 0x04,
        [EnumMember]
		Code25_Matrix			= 0x05,
        [EnumMember]
		Code25_Datalogic		= 0x06,
        [EnumMember]
		Code25_Industrial		= 0x07,
        [EnumMember]
		Patchcode				= 0x08,
        [EnumMember]
		Patch_II				= 0x09,
        [EnumMember]
		Patch_III				= 0x0A,
        [EnumMember]
		Patch_Transfer			= 0x0B,
        [EnumMember]
		Codabar					= 0x0C,
        [EnumMember]
		UPC_E					= 0x0D,
        [EnumMember]
		Code93					= 0x0E,
        [EnumMember]
		Type128					= 0x0F,
        [EnumMember]
		Postnet					= 0x10,
        [EnumMember]
		Code25_Airline			= 0x11,
        [EnumMember]
		UPC_A					= 0x12,
        [EnumMember]
		MICR_E13B				= 0x13,
        [EnumMember]
		MICR_CMC7				= 0x14,
        [EnumMember]
		Addon2					= 0x15,
        [EnumMember]
		Addon5					= 0x16,
        [EnumMember]
		Auto					= 0x17,
        [EnumMember]
		Patch_I					= 0x18,
        [EnumMember]
		Patch_IV				= 0x19,
        [EnumMember]
		Patch_VI				= 0x1A,
        [EnumMember]
		Codabar_Start_Stop		= 0x1B,
        [EnumMember]
		Code39_ASCII			= 0x1C,
        [EnumMember]
		Code25_IATA				= 0x1D,
        [EnumMember]
		MSI						= 0x1E,
        [EnumMember]
		PDF417					= 0x1F,
        [EnumMember]
		UCC128					= 0x20,
        [EnumMember]
		Code25					= 0x21,
        [EnumMember]
		Code25_Invert			= 0x22,
        [EnumMember]
		BCDMATRIX				= 0x23,
        [EnumMember]
		Code32					= 0x24,
        [EnumMember]
		AZTEC					= 0x25,
        [EnumMember]
		DataMatrix				= 0x26,
        [EnumMember]
		MaxiCode				= 0x27,
        [EnumMember]
		QRCode					= 0x28,
        [EnumMember]
		RoyalPost				= 0x29,
        [EnumMember]
		AustralianPost			= 0x2A,
        [EnumMember]
		IntelligentMail			= 0x2B,
        [EnumMember]
		Reserved1				= 0x61,
        [EnumMember]
		Reserved2				= 0x62,
        [EnumMember]
		Reserved				= 0x63	
	}
	
	/// <summary>
	/// Counts without gaps from Unknown at 0 to Rgb at 4.
	/// </summary>
	[DataContract]
	public enum PixColorFormat
	{
        [EnumMember]
		Unknown		=	0,
        [EnumMember]
		BlackWhite	=	1,
        [EnumMember]
		Gray4		=	2,
        [EnumMember]
		Gray8		=	3,
        [EnumMember]
		Rgb			=	4,
	}
	
	/// <summary>
	/// Has nine members numbered 0 to 8. Each M-suffixed member is its plain counterpart plus 4,
	/// for example Landscape 2 and LandM 6.
	/// </summary>
	[DataContract]
	public enum PixOrientation
	{
        [EnumMember]
		Unknown		= 0,
        [EnumMember]
		Portrait	= 1,
        [EnumMember]
		Landscape	= 2,
        [EnumMember]
		Rotated180	= 3,
        [EnumMember]
		Rotated270	= 4,
        [EnumMember]
		PortM		= 5,
        [EnumMember]
		LandM		= 6,
        [EnumMember]
		Rotated180M	= 7,
        [EnumMember]
		Rotated270M	= 8
	}
	
	[DataContract]
	public enum PixPageSide
	{
        [EnumMember]
		Front	=	0,
        [EnumMember]
		Back	=	1
	}
	
	/// <summary>
	/// Skips 7 and ends at Bgr with 120, so code that treats this enum as a dense range from 0 will
	/// meet gaps.
	/// </summary>
	[DataContract]
	public enum PixPhotometric
	{
        [EnumMember]
		White0		=	0,
        [EnumMember]
		White1		=	1,
        [EnumMember]
		Rgb			=	2,
        [EnumMember]
		Palette		=	3,
        [EnumMember]
		Transparency=	4,
        [EnumMember]
		Cmyk		=	5,
        [EnumMember]
		Ycbcr		=	6,
        [EnumMember]
		Lab			=	8,
        [EnumMember]
		Bgr			=	120		
	}
}
