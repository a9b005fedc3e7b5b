/*
 * Defines data-contract types that carry settings and results across a serialization boundary:
 * filter lists with name/value properties, image output choices, file import options with PDF
 * settings, update-check and update-start settings, and page annotations with nested text,
 * caption, line, arrow-tip, point, image and metadata parts. The types hold no logic beyond
 * defaults and debug strings. DataContractSerializer does not run constructors or property
 * initializers when it creates an instance. Types that need a default for an absent member
 * therefore set it in an OnDeserializing hook. That hook runs before member values are read, so
 * any value present in the input overwrites the default.
 */
namespace Renrilio.Torravo.WebToolkit
{
	
	
	/// <summary>
	/// FilterResult
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class FilterResult
	{
		
		/// <summary>
		/// Gets or sets Name
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Name {get; set;}
		
		/// <summary>
		/// Gets or sets Results
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public FilterProperty[] Results {get; set;}
	}
	
	/// <summary>
	/// FiltersResult
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class FiltersResult: ImageIDResult
	{
		
		/// <summary>
		/// Gets or sets FilterResults
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public FilterResult[] FilterResults {get; set;}
	}

	/// <summary>
	/// Pairs an image ID with its annotations. Order 10 and 20 put ImageID before Annotations, and
	/// both come after the members inherited from Result, because the serializer writes base-class
	/// members first.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AnnotationsResult : Result
	{
		/// <summary>
		/// Gets or sets the page ID.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Order = 10)]
		public string ImageID { get; set; }

		/// <summary>
		/// Gets or sets the list of annotations.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Order = 20)]
		public AnnotationItemSettings[] Annotations { get; set; }
	}

	/// <summary>
	/// Defines image stream and filetype
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class ImageStreamAndFileType
	{
		
		/// <summary>
		/// Gets or sets FileType
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public FileType FileType {get; set;}
		
		/// <summary>
		/// Gets or sets Stream
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public System.IO.Stream Stream {get; set;}
		
		/// <summary>
		/// Gets or sets ContentType
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ContentType {get; set;}
	}
	
	/// <summary>
	/// Filter Configuration Result
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class FiltersConfigurationResult: Result
	{
		
		/// <summary>
		/// Gets or sets FilterSettings
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public FilterSettings FilterSettings {get; set;}
	}
	
	/// <summary>
	/// Defines PDF specific import settings
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class PDFImportSettings
	{
		
		/// <summary>
		/// These defaults apply only when code creates the settings with new. A deserialized
		/// instance gets its starting values from OnDeserializing instead, because the constructor
		/// does not run there.
		/// </summary>
		public PDFImportSettings()
		{
			this.Rendering = "Off";
			this.Resolution = 150;
			this.DetectPageResolution = false;
		}
		
        /// <summary>
        /// Sets PDF rendering method off, draft, normal or high
        /// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Rendering {get; set;}
		
        /// <summary>
        /// Sets the resolution of the PDF page
        /// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int Resolution {get; set;}
		
        /// <summary>
        /// Sets page resolution detection
        /// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool DetectPageResolution {get; set;}
		
        /// <summary>
        /// Runs before the serializer reads members. A payload that omits Resolution or
        /// DetectPageResolution still ends with 150 and false, the same as the constructor.
        /// Rendering is set to null here, so an input without Rendering yields null rather than the
        /// constructor's "Off".
        /// </summary>
        [System.Runtime.Serialization.OnDeserializingAttribute()]
        private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
		{
            this.Rendering = null;
            this.Resolution = 150;
            this.DetectPageResolution = false;
		}

        /// <summary>
        /// Returns the debug string
        /// </summary>
        public override string ToString()
        {
            // Doubled braces are literal braces in string.Format. Here base.ToString() is
            // Object's, which returns the full type name, so a new instance prints
            // "Renrilio.Torravo.WebToolkit.PDFImportSettings { Rendering: Off, Resolution: 150,
            // DetectPageResolution: False }".
            return string.Format("{0} {{ Rendering: {1}, Resolution: {2}, DetectPageResolution: {3} }}", base.ToString(), this.Rendering, this.Resolution, this.DetectPageResolution);
        }
	}
	
	/// <summary>
	/// Import Data
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class ImportData
	{
		
		/// <summary>
		/// Gets or sets PageSplitting
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool PageSplitting {get; set;}
		
		/// <summary>
		/// Gets or sets FileData
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string FileData {get; set;}
		
		/// <summary>
		/// Gets or sets PDF import settings
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public PDFImportSettings PDF {get; set;}

        /// <summary>
        /// Returns the debug string
        /// </summary>
        public override string ToString()
        {
            // Shows at most the first 30 characters of FileData: a 1000-character string prints
            // its first 30, a 12-character one prints all 12, and null prints nothing. Math.Min
            // keeps Substring from throwing on strings shorter than 30. PageSplitting and PDF are
            // not part of the output.
            return base.ToString() + string.Format("ImportData:\nfileData = {0}\n", this.FileData == null ? string.Empty : this.FileData.Substring(0, System.Math.Min(30, this.FileData.Length)));
        }
	}
	
	/// <summary>
	/// Image Output
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class ImageOutput
	{
		
		/// <summary>
		/// Gets or sets FileType
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public FileType FileType {get; set;}
		
		/// <summary>
		/// Gets or sets Compression
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public ImageCompression Compression {get; set;}
	}
	
	/// <summary>
	/// Filter
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class Filter
	{
		
		/// <summary>
		/// Gets or sets Name
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Name {get; set;}
		
		/// <summary>
		/// Gets or sets Properties
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public FilterProperty[] Properties {get; set;}
	}
	
	/// <summary>
	/// FilterProperty
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class FilterProperty
	{
		
		/// <summary>
		/// Gets or sets Name
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Name {get; set;}
		
		/// <summary>
		/// Gets or sets Value
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Value {get; set;}
	}
	
	/// <summary>
	/// Defines margins
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class Margins
	{
		
		/// <summary>
		/// Gets or sets LeftMargin
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int LeftMargin {get; set;}
		
		/// <summary>
		/// Gets or sets TopMargin
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int TopMargin {get; set;}
		
		/// <summary>
		/// Gets or sets RightMargin
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int RightMargin {get; set;}
		
		/// <summary>
		/// Gets or sets BottomMargin
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int BottomMargin {get; set;}
	}
	
	/// <summary>
	/// Defines filter settings
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class FilterSettings
	{
		
		/// <summary>
		/// Get or sets ImageOutput
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public ImageOutput ImageOutput {get; set;}
		
		/// <summary>
		/// Gets or sets Filters
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public Filter[] Filters {get; set;}
	}
	
	/// <summary>
	/// CloneSettings
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class CloneSettings
	{
		
		/// <summary>
		/// Gets or sets Source
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Source {get; set;}
		
		/// <summary>
		/// Gets or sets JobID
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string JobID {get; set;}
	}
	
	/// <summary>
	/// Defines os specific update info
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AutoUpdateVersionInfo
	{
		
		/// <summary>
		/// Gets or sets version
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Version {get; set;}
		
		/// <summary>
		/// Gets or sets Description
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Description {get; set;}
	}
	
	/// <summary>
	/// Defines update info per OS
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AutoUpdateVersionInfoFile
	{
		
		/// <summary>
		/// Gets or sets Win version
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public AutoUpdateVersionInfo Win {get; set;}
	}
	
	/// <summary>
	/// Update Settings
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class UpdateSettings
	{
		
		/// <summary>
		/// Default ctor
		/// </summary>
		public UpdateSettings()
		{
			// New instances start with UseAkamai off and an empty, non-null custom URL, while Url
			// stays null until it is set.
			this.UseAkamai = false;
			this.CustomAkamaiUrl = string.Empty;
		}
		
		/// <summary>
		/// gets or sets URL
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Url {get; set;}
		
		/// <summary>
		/// Whether to use akamai
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool UseAkamai {get; set;}
		
		/// <summary>
		/// Custom AKAMAI URL
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string CustomAkamaiUrl {get; set;}
		
        /// <summary>
        /// Repeats the constructor defaults because the serializer skips the constructor. Without
        /// this hook, an input that omits CustomAkamaiUrl would leave it null instead of empty. Url
        /// has no default and is null when absent.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializingAttribute()]
        private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
		{
			this.UseAkamai = false;
			this.CustomAkamaiUrl = string.Empty;
		}
	}
	
	/// <summary>
	/// Update checksum info
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AutoUpdateChecksumInfo
	{
		
		/// <summary>
		/// Gets or sets Checksum
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Checksum {get; set;}
	}
	
	/// <summary>
	/// Defines update settings
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class StartUpdateSettings
	{
		
		/// <summary>
		/// Default ctor
		/// </summary>
		public StartUpdateSettings()
		{
			// Same starting values as UpdateSettings; TokenID stays null until set.
			this.UseAkamai = false;
			this.CustomAkamaiUrl = string.Empty;
		}
		
		/// <summary>
		/// Gets or sets TokenID
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string TokenID {get; set;}
		
		/// <summary>
		/// Whether to use akamai
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool UseAkamai {get; set;}
		
		/// <summary>
		/// Custom AKAMAI URL
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string CustomAkamaiUrl {get; set;}
		
        /// <summary>
        /// Gives a deserialized instance the same UseAkamai and CustomAkamaiUrl values as the
        /// constructor, since the constructor is bypassed. A missing TokenID remains null.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializingAttribute()]
        private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
		{
			this.UseAkamai = false;
			this.CustomAkamaiUrl = string.Empty;
		}
	}
	
	/// <summary>
	/// Check update result
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class CheckUpdateResult: Result
	{
		
		/// <summary>
		/// Default ctor
		/// </summary>
		public CheckUpdateResult()
		{
			// Explicitly starts in the "no update" state; NewVersion and Description are left
			// null.
			this.Checksum = null;
            this.UpdateAvailable = false;
		}
		
		/// <summary>
		/// Gets or sets NewVersion
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string NewVersion {get; set;}
		
		/// <summary>
		/// Gets or sets Description
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Description {get; set;}
		
		/// <summary>
		/// Gets or sets Checksum
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Order = 0)]
		public string Checksum {get; set;}
		
		/// <summary>
		/// Gets or sets UpdateAvailable
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Order = 1)]
		public bool UpdateAvailable {get; set;}
		
        /// <summary>
        /// A payload without Checksum or UpdateAvailable ends in the same state as a new instance.
        /// On the wire, the members of Result come first. Members without an Order follow in
        /// alphabetical order (Description, NewVersion), then Checksum (Order 0) and
        /// UpdateAvailable (Order 1).
        /// </summary>
        [System.Runtime.Serialization.OnDeserializingAttribute()]
        private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
		{
			this.Checksum = null;
            this.UpdateAvailable = false;
		}
		
        /// <summary>
        /// Returns the debug string
        /// </summary>
        public override string ToString()
        {
            // NewVersion and Checksum map to empty when null, and string.Format renders a null
            // Description as empty, so no null value makes this throw. UpdateAvailable prints as
            // True or False.
            return base.ToString() + string.Format("UpdateStatusResult:\nNewVersion = {0}\nDescription = {1}\nChecksum = {2}\nUpdateAvailable = {3}\n", 
                this.NewVersion ?? string.Empty, 
                this.Description, 
                string.IsNullOrEmpty(this.Checksum) ? string.Empty : this.Checksum, 
                this.UpdateAvailable.ToString());
        }
	}
	
	/// <summary>
	/// Prepare update result
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class PrepareUpdateResult: StatusResult
	{
		
		/// <summary>
		/// Gets or sets Progress
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int Progress {get; set;}
	}
	
	/// <summary>
	/// Wraps an annotation list under the explicit member name "Annotations". The name on the wire
	/// stays fixed even if the property is renamed.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AnnotationSettings
	{
		[System.Runtime.Serialization.DataMemberAttribute(Name = "Annotations")]
		public AnnotationItemSettings[] Annotations { get; set; }
	}

	/// <summary>
	/// One annotation: a type string, a box given by X, Y, Width and Height, and optional nested
	/// parts. The explicit lowercase names are the keys on the wire, and the Order values fix the
	/// output sequence. Gaps such as 102, 104 and 105 leave room for members to slot between
	/// neighbours.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AnnotationItemSettings
	{
		/// <summary>
		/// IsRequired makes deserialization throw a SerializationException when "type" is missing,
		/// so every input item must name its type.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Order = 10, Name = "type", IsRequired = true)]
		public string Type { get; set; }

		/// <summary>
		/// X and Y get no default in OnDeserializing and read as 0 when absent.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Order = 20, Name = "x")]
		public float X { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 30, Name = "y")]
		public float Y { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 40, Name = "width")]
		public float Width { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 50, Name = "height")]
		public float Height { get; set; }

		/// <summary>
		/// EmitDefaultValue = false leaves "text" out of the output while it is null, so
		/// annotations without text carry no empty object. The same holds for caption, border,
		/// line, the tips, points, image and metadata below.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Order = 60, Name = "text", EmitDefaultValue = false)]
		public TextAnnotationSettings Text { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 70, Name = "backcolor")]
		public string BackColor { get; set; }

		/// <summary>
		/// Visible has no EmitDefaultValue setting, so false is still written. On input, an absent
		/// value becomes true through OnDeserializing.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Order = 80, Name = "visible")]
		public bool Visible { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 90, Name = "caption", EmitDefaultValue = false)]
		public CaptionAnnotationSettings Caption { get; set; }

		/// <summary>
		/// Border and Line share LineAnnotationSettings, so a partly filled border or line picks up
		/// that type's defaults.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Order = 100, Name = "border", EmitDefaultValue = false)]
		public LineAnnotationSettings Border { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 102, Name = "line", EmitDefaultValue = false)]
		public LineAnnotationSettings Line { get; set; }

		/// <summary>
		/// HeadTip and TailTip are separate ArrowTipAnnotationSettings objects; one may be present
		/// without the other.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Order = 104, Name = "headtip", EmitDefaultValue = false)]
		public ArrowTipAnnotationSettings HeadTip { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 105, Name = "tailtip", EmitDefaultValue = false)]
		public ArrowTipAnnotationSettings TailTip { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 110, Name = "points", EmitDefaultValue = false)]
		public PointsAnnotationSettings Points { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 120, Name = "image", EmitDefaultValue = false)]
		public ImageAnnotationSettings Image { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 130, Name = "metadata", EmitDefaultValue = false)]
		public AnnotationMetadataSettings Metadata { get; set; }

		/// <summary>
		/// Supplies defaults for members the input omits. An item with only "type" comes out as a
		/// 300 by 100 box at 0,0 with BackColor "ff000000" and Visible true. Nested parts stay null
		/// unless present in the input.
		/// </summary>
		[System.Runtime.Serialization.OnDeserializingAttribute()]
		private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
		{
			Width = 300.0f;
			Height = 100.0f;
			BackColor = "ff000000";
			Visible = true;
		}
	}

	/// <summary>
	/// User and Date are plain strings. Date is not parsed here, so it keeps whatever text the
	/// producer wrote.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AnnotationMetadataSettings
	{
		[System.Runtime.Serialization.DataMemberAttribute(Order = 10, Name = "user")]
		public string User { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 20, Name = "date")]
		public string Date { get; set; }
	}

	[System.Runtime.Serialization.DataContractAttribute()]
	public class TextAnnotationSettings
	{
		[System.Runtime.Serialization.DataMemberAttribute(Order = 10, Name = "text")]
		public string Text { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 20, Name = "color")]
		public string Color { get; set; }

		/// <summary>
		/// The initializer applies only to instances built with new. Deserialization bypasses it,
		/// which is why OnDeserializing also sets Orientation.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Order = 30, Name = "orientation")]
		public int Orientation { get; set; } = 1;

		/// <summary>
		/// The alignment values are integer codes with no default, so an absent value reads as 0.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Order = 40, Name = "horizontalalignment")]
		public int HorizontalAlignment { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 50, Name = "verticalalignment")]
		public int VerticalAlignment { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 60, Name = "fontinfo")]
		public FontAnnotationSettings FontInfo { get; set; }

		/// <summary>
		/// On input, an absent color becomes "black" and an absent orientation becomes 1. A new
		/// instance instead has Color null until set, so the two creation paths differ for Color.
		/// </summary>
		[System.Runtime.Serialization.OnDeserializingAttribute()]
		private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
		{
			Color = "black";
			Orientation = 1;
		}
	}

	/// <summary>
	/// Describes a caption placed relative to its annotation through anchors, an offset point and
	/// transform options. Its Text reuses TextAnnotationSettings, including that type's
	/// deserialization defaults.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class CaptionAnnotationSettings
	{
		[System.Runtime.Serialization.DataMemberAttribute(Order = 10, Name = "text")]
		public TextAnnotationSettings Text { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 20, Name = "backcolor")]
		public string BackColor { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 30, Name = "horizontalanchor")]
		public int HorizontalAnchor { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 40, Name = "verticalanchor")]
		public int VerticalAnchor { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 50, Name = "offset")]
		public PointAnnotationSettings Offset { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 60, Name = "referenceorientation")]
		public int ReferenceOrientation { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 70, Name = "relative")]
		public bool Relative { get; set; }

		/// <summary>
		/// The property is named Options but serializes as "transformoptions", so inputs must use
		/// that key.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Order = 80, Name = "transformoptions")]
		public int Options { get; set; }

		/// <summary>
		/// No hook sets Visible here, so a caption without "visible" deserializes as false, unlike
		/// the annotation item itself.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Order = 90, Name = "visible")]
		public bool Visible { get; set; }

		[System.Runtime.Serialization.OnDeserializingAttribute()]
		private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
		{
			// When absent, ReferenceOrientation falls back to 1, while the anchors, Relative and
			// Options read as 0 and false.
			ReferenceOrientation = 1;
		}
	}

	/// <summary>
	/// With no Order values, members are written alphabetically by their data names: name, size,
	/// style, widthscale.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class FontAnnotationSettings
	{
		[System.Runtime.Serialization.DataMemberAttribute(Name = "name")]
		public string Name { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Name = "size")]
		public float Size { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Name = "style")]
		public int Style { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Name = "widthscale")]
		public float WidthScale { get; set; }

		[System.Runtime.Serialization.OnDeserializingAttribute()]
		private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
		{
			// An absent scale reads as 1 rather than 0. Size and Style get no default and are 0
			// when absent.
			this.WidthScale = 1f;
		}
	}

	/// <summary>
	/// Without Order values, members are written alphabetically by data name: color, dashstyle,
	/// visible, width.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
    public class LineAnnotationSettings
    {
        [System.Runtime.Serialization.DataMemberAttribute(Name = "color")]
        public string Color { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "dashstyle")]
        public int DashStyle { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "width")]
        public float Width { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "visible")]
        public bool Visible { get; set; }

		/// <summary>
		/// A line object with no members in the input becomes a visible black line of width 1 with
		/// DashStyle 0.
		/// </summary>
		[System.Runtime.Serialization.OnDeserializingAttribute()]
		private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
		{
			Color = "black";
			Width = 1.0f;
			Visible = true;
		}
	}

	/// <summary>
	/// Order 10 and 20 keep x before y; both read as 0 when absent.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
    public class PointAnnotationSettings
    {
        [System.Runtime.Serialization.DataMemberAttribute(Name = "x", Order = 10)]
        public float X { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Name = "y", Order = 20)]
        public float Y { get; set; }
    }

	/// <summary>
	/// Closed is written before the point list. Points may be null or empty, and nothing here
	/// checks its length.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class PointsAnnotationSettings
	{
		[System.Runtime.Serialization.DataMemberAttribute(Name = "closed", Order = 10)]
		public bool Closed { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute(Name = "points", Order = 20)]
		public PointAnnotationSettings[] Points { get; set; }
	}

	/// <summary>
	/// Without Order values, members go out alphabetically: angle, closed, fillcolor, framecolor,
	/// framewidth, length, visible.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class ArrowTipAnnotationSettings
	{
		[System.Runtime.Serialization.DataMemberAttribute(Name = "framecolor")]
		public string FrameColor { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute(Name = "fillcolor")]
		public string FillColor { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute(Name = "angle")]
		public float Angle { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute(Name = "framewidth")]
		public float FrameWidth { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute(Name = "length")]
		public float Length { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute(Name = "visible")]
		public bool Visible { get; set; }
		
		[System.Runtime.Serialization.DataMemberAttribute(Name = "closed")]
		public bool Closed { get; set; }

		/// <summary>
		/// An absent tip shape falls back to angle 15, length 20 and frame width 1. Visible and
		/// Closed get no default and read as false, and both colors stay null.
		/// </summary>
		[System.Runtime.Serialization.OnDeserializingAttribute()]
		private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
		{
			FrameWidth = 1.0f;
			Angle = 15.0f;
			Length = 20.0f;
		}
	}

	/// <summary>
	/// Carries an embedded image as a Base64 string plus dropout options. EmitDefaultValue = true
	/// on UseDropout and Orientation is the serializer's default anyway, so false and 0 are still
	/// written. A null dropout color or image is left out.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class ImageAnnotationSettings
	{
		[System.Runtime.Serialization.DataMemberAttribute(Order = 10, Name = "usedropout", EmitDefaultValue = true)]
		public bool UseDropout { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 20, Name = "dropout", EmitDefaultValue = false)]
		public string DropoutColor { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 25, Name = "orientation", EmitDefaultValue = true)]
		public int Orientation { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute(Order = 30, Name = "image", EmitDefaultValue = false)]
		public string ImageBase64 { get; set; }
		
		/// <summary>
		/// An absent orientation becomes 1 and an absent UseDropout becomes false, so an input
		/// holding only "image" gets orientation 1 and no dropout.
		/// </summary>
		[System.Runtime.Serialization.OnDeserializingAttribute()]
		private void OnDeserializing(System.Runtime.Serialization.StreamingContext context)
		{
			Orientation = 1;
			UseDropout = false;
        }
    }
	
	/// <summary>
	/// UseThunkResult, tells whether to use thunk(32-bit) proxy worker or the 64-bit one.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class UseThunkResult: Result
	{
		
		/// <summary>
		/// Gets or sets UseThunk
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool UseThunk {get; set;}
	}
}
