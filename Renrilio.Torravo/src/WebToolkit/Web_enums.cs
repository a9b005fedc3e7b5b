/*
 * Data-contract enums for session warnings, scanner loading, the scanner settings option, task
 * status, tag and choice kinds, dirt level, data encoding and rotation. Most of them number only
 * their first member, so each later member is one more than the one before it.
 */
using System.Runtime.Serialization;

namespace Renrilio.Torravo.WebToolkit
{
	/// <summary>
	/// Members count from 0 to 3, so EnforceShowNoDisableOption is 3. CreateSession takes this
	/// type, while AuthCreateSession receives the same choice as a string.
	/// </summary>
	[DataContract]
	public enum WarnOption {
        [EnumMember]
		NoDisableOption = 0,
        [EnumMember]
		EnableDisableOption,
        [EnumMember]
		EnforceShowEnableDisableOption,
        [EnumMember]
		EnforceShowNoDisableOption
	}

	[DataContract]
	public enum LoadScannerOption {
        [EnumMember]
		UseLastConfiguration = 0,
        [EnumMember]
		ShowDriverList,
        [EnumMember]
		ShowConnectedDriverList,
        [EnumMember]
		ShowDeviceList
	}
	
	/// <summary>
	/// Begin is 0, Append is 1 and AppendLast is 2, and SetScannerSettings takes this value beside
	/// its settings string.
	/// </summary>
	[DataContract]
	public enum SetScannerSettingsOption {
        [EnumMember]
		Begin = 0,
        [EnumMember]
		Append,
        [EnumMember]
		AppendLast
	};

    /// <summary>
    /// No member is numbered, so InProgress is 0 and Undefined is 4.
    /// </summary>
    [DataContract]
    public enum TaskStatus {
        [EnumMember]
        InProgress,
        [EnumMember]
        Completed,
        [EnumMember]
        Cancelled,
        [EnumMember]
        Error,
        [EnumMember]
        Undefined
    };
	
	[DataContract]
	public enum TagType {
        [EnumMember]
		Integer = 0,
        [EnumMember]
		String,
        [EnumMember]
		Rational,
        [EnumMember]
		ByteArray
	}
	
	[DataContract]
	public enum ChoiceKind {
        [EnumMember]
		None = 0,
        [EnumMember]
		Range,
        [EnumMember]
		List
	}
	
	[DataContract]
	public enum DirtyLevel {
        [EnumMember]
		PristineWhite = 0,
        [EnumMember]
		DirtyWhite,
        [EnumMember]
		VeryDirtyWhite,
        [EnumMember]
		OneLineOK,
        [EnumMember]
		TwoLinesOK
	}
	
	[DataContract]
	public enum DataEncoding
	{
		[EnumMember]
		Base16 = 0,
		[EnumMember]
		Base64
	}

	/// <summary>
	/// Each value times 90 gives the degrees in its name; for example, Rotate270 is 3, and 3 × 90 =
	/// 270.
	/// </summary>
	[DataContract]
	public enum ImageRotation {
        [EnumMember]
		Rotate0 = 0,
        [EnumMember]
		Rotate90,
        [EnumMember]
		Rotate180,
        [EnumMember]
		Rotate270
	}
	
}
