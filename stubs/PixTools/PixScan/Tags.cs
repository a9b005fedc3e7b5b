// Stand-in for the scanner driver's tags (ISIS-style settings by id), as the virtual scanner of ScanDriver.cs keeps them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PixTools.PixCore
{
    /// <summary>Tag ids; the web API passes them as int. 258..283 are the TIFF numbers of the same settings.</summary>
    public enum TagId
    {
        BitsPerSample = 258, Compression = 259, SamplesPerPixel = 277, XResolution = 282, YResolution = 283,
        ScanSource = 1000, Brightness, Contrast, ISIS_DTID_DHF_PAGESCANNED, ISIS_DTID_DHF_PARENTWINDOW, ISIS_DTID_DHF_PATCHBLANKIMAGE,
        ISIS_DTID_DHF_ENABLEPGCNT, ISIS_DTID_DHF_SCANBLANKIMAGE, ISIS_DTID_DHF_DPFLAGS, TAG_ENDORSER_INDEX, TAG_ENDORSER_METHOD,
        TAG_ENDORSER_SOURCE, TAG_ENDORSER_PRINTSIDE, TAG_ENDORSE, ImgPreImprinterEnable, IcbIsisImprinter, TAG_ENDORSER_STRING
    }

    /// <summary>A tag and its values (boxed int, Rational or string); Value is the first.</summary>
    public interface ITag
    {
        TagId Id { get; }
        IList Values { get; }
        object Value { get; }
    }

    public class TagInt : ITag
    {
        public TagInt(TagId id, int value) { Id = id; Values = new List<object> { value }; }
        public TagId Id { get; }
        public IList Values { get; }
        public object Value => Values[0];
    }

    internal class TagValue : ITag
    {
        internal TagValue(TagId id, object value) { Id = id; Values = new List<object> { value }; }
        public TagId Id { get; }
        public IList Values { get; }
        public object Value => Values[0];
    }

    public enum ChoiceType { Discrete, Range }

    /// <summary>The values a tag accepts: a list (Discrete; an empty one takes any text) or First..Last by Step (Range).</summary>
    public interface IChoiceItem
    {
        ChoiceType Type { get; }
        IList Values { get; }
        IEnumerable<string> StringValues { get; }
        object First { get; }
        object Last { get; }
        object Step { get; }
    }

    internal class ChoiceItem : IChoiceItem
    {
        internal ChoiceItem(ChoiceType type, params object[] values) { Type = type; Values = values; }
        internal static ChoiceItem Range(int first, int last) => new ChoiceItem(ChoiceType.Range, first, last) { Step = 1 };
        public ChoiceType Type { get; }
        public IList Values { get; }
        public IEnumerable<string> StringValues => Values.Cast<object>().Select(v => v.ToString());
        public object First => Values[0];
        public object Last => Values[Values.Count - 1];
        public object Step { get; private set; }
        internal bool Allows(object v) => Type == ChoiceType.Range ? v is int i && i >= (int)First && i <= (int)Last : Values.Count == 0 ? v is string : Values.Contains(v);
    }
}
