// Stand-in for the imaging SDK's annotation storage: a page's document as XML, in a private TIFF tag or an annotation file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using BitMiracle.LibTiff.Classic;
using PixTools.PixCore;

namespace PixTools.Annotation
{
    /// <summary>
    /// Keeps the documents of a file's pages. In a TIFF each page's document sits in the page's private tag 65500;
    /// any other file named is an annotation file (XML, one Document per page), made when it does not exist yet.
    /// Other image formats cannot hold annotations.
    /// </summary>
    public static class PixImageAnnotationStorage
    {
        private const TiffTag AnnotationTag = (TiffTag)65500;
        private static readonly Tiff.TiffExtendProc parentExtender = Tiff.SetTagExtender(ExtendTags);

        private static void ExtendTags(Tiff tif)
        {
            tif.MergeFieldInfo(new[] { new TiffFieldInfo(AnnotationTag, TiffFieldInfo.Variable2, TiffFieldInfo.Variable2, TiffType.UNDEFINED, FieldBit.Custom, true, true, "PixToolsAnnotation") }, 1);
            parentExtender?.Invoke(tif);
        }

        public static int GetDocumentCount(string fileName)
        {
            var data = RioStream.ReadAll(fileName, null);
            if (IsTiff(data))
            {
                using (var tif = OpenTiff(new MemoryStream(data), "r", fileName)) return tif.NumberOfDirectories();
            }
            return AnnotationFile(data, fileName).Elements("Document").Select(d => (int)d.Attribute("Page") + 1).DefaultIfEmpty(0).Max();
        }

        public static AnnotationDocument Load(string fileName, int page)
        {
            return Load(fileName, page, null);
        }

        /// <summary>Throws PixNotSupportedTagException when the page holds no document.</summary>
        public static AnnotationDocument Load(string fileName, int page, IReplaceableIO io)
        {
            var data = RioStream.ReadAll(fileName, io);
            XElement document;
            if (IsTiff(data))
            {
                using (var tif = OpenTiff(new MemoryStream(data), "r", fileName))
                {
                    var field = tif.SetDirectory((short)page) ? tif.GetField(AnnotationTag) : null;
                    document = field == null ? null : XElement.Load(new MemoryStream(field[1].GetBytes()));
                }
            }
            else
            {
                document = AnnotationFile(data, fileName).Elements("Document").FirstOrDefault(d => (int)d.Attribute("Page") == page);
            }
            if (document == null) throw new PixNotSupportedTagException(string.Format("{0}: page {1} has no annotation tag", fileName, page));
            return AnnotationXml.ReadDocument(document);
        }

        public static void Save(AnnotationDocument document, string fileName, int page, IReplaceableIO io)
        {
            var xml = AnnotationXml.WriteDocument(document, page);
            var data = File.Exists(fileName) ? RioStream.ReadAll(fileName, io) : new byte[0];
            if (IsTiff(data))
            {
                var stream = new MemoryStream();
                stream.Write(data, 0, data.Length);
                stream.Position = 0;
                using (var tif = OpenTiff(stream, "r+", fileName))
                {
                    if (!tif.SetDirectory((short)page)) throw new PixNotSupportedTagException(string.Format("{0} has no page {1}", fileName, page));
                    var bytes = Bytes(xml);
                    tif.SetField(AnnotationTag, bytes.Length, bytes);
                    tif.RewriteDirectory();
                }
                data = stream.ToArray();
            }
            else
            {
                var root = AnnotationFile(data, fileName);
                root.Elements("Document").Where(d => (int)d.Attribute("Page") == page).Remove();
                root.Add(xml);
                data = Bytes(root);
            }
            RioStream.WriteAll(fileName, io, PixFileType.Undefined, data);
        }

        private static bool IsTiff(byte[] d)
        {
            return d.Length > 3 && (d[0] == 'I' && d[1] == 'I' && d[2] == 42 && d[3] == 0 || d[0] == 'M' && d[1] == 'M' && d[2] == 0 && d[3] == 42);
        }

        private static XElement AnnotationFile(byte[] data, string fileName)
        {
            if (data.Length == 0) return new XElement("Annotations");
            if (data[0] != '<') throw new PixNotSupportedTagException(fileName + ": this file type cannot hold annotations");
            return XElement.Load(new MemoryStream(data));
        }

        private static Tiff OpenTiff(Stream stream, string mode, string fileName)
        {
            return Tiff.ClientOpen(fileName, mode, stream, new TiffStream()) ?? throw new PixCantOpenFileException("Cannot open " + fileName);
        }

        private static byte[] Bytes(XElement xml)
        {
            var stream = new MemoryStream();
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) })) xml.Save(writer);
            return stream.ToArray();
        }
    }

    /// <summary>Items as XML: each public settable property (and the point list and user data) becomes an element.</summary>
    internal static class AnnotationXml
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly string[] Derived = { "Left", "Top", "Width", "Height" };

        internal static XElement WriteDocument(AnnotationDocument document, int page)
        {
            return new XElement("Document", new XAttribute("Page", page), new XAttribute("Dpi", Text(document.ReferencedDpi)),
                new XAttribute("Size", Text(new PointF(document.ReferencedImageSize.Width, document.ReferencedImageSize.Height))),
                document.Items.Select(item => Write(item.GetType().Name, item)));
        }

        internal static AnnotationDocument ReadDocument(XElement xml)
        {
            var size = (PointF)Parse(typeof(PointF), (string)xml.Attribute("Size"));
            var document = new AnnotationDocument { ReferencedDpi = (PointF)Parse(typeof(PointF), (string)xml.Attribute("Dpi")), ReferencedImageSize = new Size((int)size.X, (int)size.Y) };
            foreach (var item in xml.Elements()) document.Items.Add(ReadItem(item));
            return document;
        }

        internal static AnnotationItem ReadItem(XElement xml)
        {
            var type = typeof(AnnotationItem).Assembly.GetType(typeof(AnnotationItem).Namespace + "." + xml.Name.LocalName, true);
            var item = (AnnotationItem)Activator.CreateInstance(type);
            Fill(item, xml);
            return item;
        }

        private static bool IsPart(Type type) { return type.Namespace == typeof(AnnotationItem).Namespace && !type.IsEnum; }

        private static IEnumerable<PropertyInfo> Properties(Type type)
        {
            return type.GetProperties().Where(p => p.GetIndexParameters().Length == 0 && !(p.DeclaringType == typeof(AnnotationItem) && Derived.Contains(p.Name))
                && (p.CanWrite || p.PropertyType == typeof(List<PointF>) || p.PropertyType == typeof(IDictionary<string, object>)));
        }

        internal static XElement Write(string name, object value)
        {
            var xml = new XElement(name);
            if (value == null) return xml;
            if (value is Image image)
            {
                using (var stream = new MemoryStream())
                {
                    image.Save(stream, ImageFormat.Png);
                    xml.Value = Convert.ToBase64String(stream.ToArray());
                }
            }
            else if (value is List<PointF> points) xml.Add(points.Select(p => Write("Point", p)));
            else if (value is IDictionary<string, object> data) xml.Add(data.Select(e => new XElement("Entry", new XAttribute("Key", e.Key), Convert.ToString(e.Value, Invariant))));
            else if (IsPart(value.GetType())) xml.Add(Properties(value.GetType()).Select(p => Write(p.Name, p.GetValue(value))));
            else xml.Value = Text(value);
            return xml;
        }

        private static string Text(object value)
        {
            if (value is Color color) return color.ToArgb().ToString("x8");
            if (value is PointF p) return Join(p.X, p.Y);
            if (value is RectangleF r) return Join(r.X, r.Y, r.Width, r.Height);
            return Convert.ToString(value, Invariant);
        }

        private static string Join(params float[] values) { return string.Join(",", values.Select(v => v.ToString("R", Invariant))); }

        private static object Parse(Type type, string text)
        {
            if (type == typeof(Color)) return Color.FromArgb(int.Parse(text, NumberStyles.HexNumber));
            if (type == typeof(Image)) return Image.FromStream(new MemoryStream(Convert.FromBase64String(text)));
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type != typeof(PointF) && type != typeof(RectangleF)) return Convert.ChangeType(text, type, Invariant);
            var f = text.Split(',').Select(v => float.Parse(v, Invariant)).ToArray();
            return type == typeof(PointF) ? (object)new PointF(f[0], f[1]) : new RectangleF(f[0], f[1], f[2], f[3]);
        }

        /// <summary>Sets the properties named by the child elements; parts are filled in place (a new item has them all).</summary>
        private static void Fill(object target, XElement xml)
        {
            foreach (var child in xml.Elements())
            {
                var property = target.GetType().GetProperty(child.Name.LocalName);
                if (property == null || child.IsEmpty) continue;
                var current = property.GetValue(target);
                if (current is List<PointF> points)
                {
                    points.Clear();
                    points.AddRange(child.Elements().Select(p => (PointF)Parse(typeof(PointF), p.Value)));
                }
                else if (current is IDictionary<string, object> data)
                {
                    foreach (var entry in child.Elements()) data[(string)entry.Attribute("Key")] = entry.Value;
                }
                else if (IsPart(property.PropertyType))
                {
                    current = current ?? FormatterServices.GetUninitializedObject(property.PropertyType);
                    Fill(current, child);
                    property.SetValue(target, current);
                }
                else property.SetValue(target, Parse(property.PropertyType, child.Value));
            }
        }
    }
}
