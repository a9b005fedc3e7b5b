// Stand-in for the scanner devices and their drivers: virtual scanners whose feeder is a folder of image files (PIXTOOLS_FEEDER).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using PixTools.PixCore;
using PixTools.PixImaging;

namespace PixTools.PixScan
{
    /// <summary>A loaded virtual scanner: its tags with their choices, and the settings objects the toolkit reads.</summary>
    public class ScanDriver
    {
        private static readonly string[] Names = { "Virtual Simplex Scanner", "Virtual Duplex Scanner", "Virtual Imprinter Scanner" };
        /// <summary>Driver names; the imprinter scanner's matches the toolkit's drg/drx imprinter family.</summary>
        private static readonly string[] DriverNames = { "vsimplex", "vduplex", "drx0v" };
        private readonly Dictionary<TagId, object> values = new Dictionary<TagId, object>();
        private readonly Dictionary<TagId, ChoiceItem> choices = new Dictionary<TagId, ChoiceItem>();

        /// <summary>Names of the scanners that Load takes; all of them are connected.</summary>
        public static string[] GetScannerNames() => (string[])Names.Clone();

        /// <summary>Loads the scanner of that name, with its default settings.</summary>
        public static ScanDriver Load(string name)
        {
            int index = Array.IndexOf(Names, name);
            if (index < 0)
                throw new PixException($"No scanner named '{name}'.");
            return new ScanDriver(name, index);
        }

        private ScanDriver(string name, int index)
        {
            bool duplex = index == 1;
            ScannerName = name;
            IsisDriver = new IsisDriver(DriverNames[index]);
            var dpi = new ChoiceItem(ChoiceType.Discrete, new[] { 100, 150, 200, 240, 300, 400, 600 }.Select(d => (object)new Rational(d, 1)).ToArray());
            var sources = new[] { PixScanType.Feeder, PixScanType.SingleSided, PixScanType.Flatbed, PixScanType.Duplex }.Take(duplex ? 4 : 3);
            Add(TagId.XResolution, new Rational(200, 1), dpi);
            Add(TagId.YResolution, new Rational(200, 1), dpi);
            Add(TagId.BitsPerSample, 1, new ChoiceItem(ChoiceType.Discrete, 1, 4, 8));
            Add(TagId.SamplesPerPixel, 1, new ChoiceItem(ChoiceType.Discrete, 1, 3));
            Add(TagId.Compression, (int)PixCompression.None, new ChoiceItem(ChoiceType.Discrete, (int)PixCompression.None, (int)PixCompression.PackBits));
            Add(TagId.ScanSource, (int)PixScanType.SingleSided, new ChoiceItem(ChoiceType.Discrete, sources.Select(s => (object)(int)s).ToArray()));
            Add(TagId.Brightness, 128, ChoiceItem.Range(0, 255));
            Add(TagId.Contrast, 128, ChoiceItem.Range(0, 255));
            Add(TagId.ISIS_DTID_DHF_PAGESCANNED, 0, ChoiceItem.Range(0, int.MaxValue));
            if (index == 2)
            {
                // The imprinter: from source 3 the toolkit sets print side and index to 0; the endorser string takes any text.
                var offOn = new ChoiceItem(ChoiceType.Discrete, 0, 1);
                Add(TagId.TAG_ENDORSER_SOURCE, 3, new ChoiceItem(ChoiceType.Discrete, 0, 1, 2, 3));
                Add(TagId.TAG_ENDORSER_INDEX, 1, offOn);
                Add(TagId.TAG_ENDORSER_PRINTSIDE, 1, offOn);
                Add(TagId.TAG_ENDORSER_METHOD, 0, offOn);
                Add(TagId.ImgPreImprinterEnable, 0, offOn);
                Add(TagId.IcbIsisImprinter, 0, offOn);
                Add(TagId.TAG_ENDORSER_STRING, "", new ChoiceItem(ChoiceType.Discrete));
            }
            Compression = new TagSetting<PixCompression>(this, TagId.Compression);
            ScanSource = new TagSetting<PixScanType>(this, TagId.ScanSource);
            FrontStream = BackStream = new ScanStreams(this);
        }

        public string ScannerName { get; }
        public IsisDriver IsisDriver { get; }
        public TagSetting<PixCompression> Compression { get; }
        public TagSetting<PixScanType> ScanSource { get; }
        public BarcodeDetection BarcodeDetection { get; } = new BarcodeDetection();
        public BlankPageDeletion BlankPageDeletion { get; } = new BlankPageDeletion();
        public ScanAhead ScanAhead { get; } = new ScanAhead();
        public ScanStreams FrontStream { get; }
        public ScanStreams BackStream { get; }

        /// <summary>RGB for 3 samples a pixel, otherwise black and white or gray (white 1) of BitsPerSample bits.</summary>
        public ColorFormat ColorFormat
        {
            get
            {
                if ((int)values[TagId.SamplesPerPixel] == 3)
                    return ColorFormat.Rgb;
                int bits = (int)values[TagId.BitsPerSample];
                return bits == 1 ? ColorFormat.BlackWhite1 : bits == 4 ? ColorFormat.Gray4White1 : ColorFormat.Gray8White1;
            }
        }

        public bool IsSupportMultistream() => false;

        public bool TagExists(TagId id) => values.ContainsKey(id);

        /// <summary>A copy of the tag; change its Values and pass it to SetTag. Unknown ids throw PixNotSupportedTagException.</summary>
        public ITag GetTag(TagId id) => new TagValue(id, values[Check(id)]);

        public IChoiceItem GetChoice(TagId id) => choices[Check(id)];

        /// <summary>Sets the tag's first value; a value outside its choices throws PixException.</summary>
        public void SetTag(ITag tag)
        {
            object value = tag.Values[0];
            if (!choices[Check(tag.Id)].Allows(value))
                throw new PixException($"Value {value} is not allowed for tag {tag.Id} of {ScannerName}.");
            values[tag.Id] = value;
            if (tag.Id == TagId.SamplesPerPixel && (int)value == 3)
                values[TagId.BitsPerSample] = 8;
            if (tag.Id == TagId.BitsPerSample && (int)value != 8)
                values[TagId.SamplesPerPixel] = 1;
        }

        /// <summary>All tag values as &lt;Settings&gt;&lt;Tag Id="282"&gt;200/1&lt;/Tag&gt;...&lt;/Settings&gt;; setting such a string applies it.</summary>
        public string Settings
        {
            get => new XElement("Settings", values.Select(v => new XElement("Tag", new XAttribute("Id", (int)v.Key), v.Value))).ToString();
            set
            {
                foreach (var tag in XElement.Parse(value).Elements("Tag"))
                    SetTag(Parse((TagId)(int)tag.Attribute("Id"), tag.Value));
            }
        }

        /// <summary>The driver's setup dialog: a table of the tags; OK applies the edited values.</summary>
        public bool ShowSetupDialog(IWin32Window owner)
        {
            using (var form = new Form { Text = ScannerName, Width = 360, Height = 360 })
            {
                var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                grid.Columns.Add("Tag", "Tag");
                grid.Columns.Add("Value", "Value");
                grid.Columns[0].ReadOnly = true;
                foreach (var v in values)
                    grid.Rows.Add(v.Key, v.Value.ToString());
                form.Controls.Add(grid);
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                if (form.ShowDialog(owner) != DialogResult.OK)
                    return false;
                foreach (DataGridViewRow row in grid.Rows)
                    SetTag(Parse((TagId)row.Cells[0].Value, (string)row.Cells[1].Value));
                return true;
            }
        }

        public override string ToString() => ScannerName;

        internal int Dpi(TagId id) => (int)Math.Round((double)(Rational)values[id]);

        private void Add(TagId id, object value, ChoiceItem choice)
        {
            values[id] = value;
            choices[id] = choice;
        }

        private TagId Check(TagId id) => TagExists(id) ? id : throw new PixNotSupportedTagException($"{ScannerName} has no tag {id}.");

        private ITag Parse(TagId id, string text)
        {
            if (values[Check(id)] is string)
                return new TagValue(id, text);
            if (!(values[id] is Rational))
                return new TagValue(id, int.Parse(text));
            var parts = text.Split('/');
            return new TagValue(id, new Rational(int.Parse(parts[0]), int.Parse(parts[1])));
        }
    }

    /// <summary>A driver setting kept in a tag.</summary>
    public class TagSetting<T> where T : struct
    {
        private readonly ScanDriver driver;
        private readonly TagId id;
        internal TagSetting(ScanDriver driver, TagId id) { this.driver = driver; this.id = id; }
        public bool Support => driver.TagExists(id);
        public IChoiceItem SupportedValues => driver.GetChoice(id);
        public T Value { get => (T)driver.GetTag(id).Value; set => driver.SetTag(new TagInt(id, (int)(object)value)); }
    }

    public class IsisDriver
    {
        internal IsisDriver(string name) { DriverInfo = new DriverInfo { Name = name }; }
        public DriverInfo DriverInfo { get; }
    }

    public class DriverInfo { public string Name { get; internal set; } }

    /// <summary>The image streams of one side; the virtual scanners have one, in the driver's colour format.</summary>
    public class ScanStreams
    {
        private readonly ScanDriver driver;
        internal ScanStreams(ScanDriver driver) { this.driver = driver; }
        public int ActiveCount => 1;
        public ScanStream this[int index] => new ScanStream { ColorFormat = driver.ColorFormat };
    }

    public class ScanStream { public ColorFormat ColorFormat { get; internal set; } }

    /// <summary>The virtual scanners read no barcodes, delete no blank pages and keep no scan-ahead buffer.</summary>
    public class BarcodeDetection { public BarcodeSetting Barcodes { get; } = new BarcodeSetting(); }

    public class BarcodeSetting
    {
        public bool Support => false;
        public bool Enable { get; set; }
    }

    public class BlankPageDeletion
    {
        public bool Support => false;
        public BlankPageDeletionMode Value => BlankPageDeletionMode.Off;
    }

    public class ScanAhead
    {
        public PixScanAhead Value { get; set; }
        public bool SupportPause => false;
        public bool Enable { get; set; }
        public void Clear() { }
    }

    /// <summary>
    /// The feeder: the image files of the folder that PIXTOOLS_FEEDER names, taken in order of name. A file stays where it
    /// is and is scanned once in this process, so a later job goes on with the next file and finds the feeder empty only
    /// when all are used; files added to the folder are scanned next.
    /// </summary>
    internal static class Feeder
    {
        private static readonly HashSet<string> scanned = new HashSet<string>();
        private static readonly string[] extensions = { ".tif", ".tiff", ".png", ".jpg", ".jpeg", ".bmp", ".gif" };

        internal static string Next()
        {
            string folder = Environment.GetEnvironmentVariable("PIXTOOLS_FEEDER");
            lock (scanned)
            {
                string file = !Directory.Exists(folder) ? null : Directory.GetFiles(folder)
                    .Where(f => extensions.Contains(Path.GetExtension(f).ToLowerInvariant()) && !scanned.Contains(f))
                    .OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
                if (file == null)
                    throw new PixFeederEmptyException();
                scanned.Add(file);
                return file;
            }
        }
    }
}
