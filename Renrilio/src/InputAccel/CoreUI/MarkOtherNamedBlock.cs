/*
 * Converts the payload of one named annotation block between its raw bytes and a typed value. When
 * a block is read, its name is looked up to pick a TypeOfOtherBlocks kind; when it is written, the
 * kind is turned back into a name. The Value getter and setter switch on that kind to decode or
 * encode BlockData, and for OIAnnotData blocks TypeOfMark also picks the layout. Small private
 * helpers pack and unpack Int32, bool and colour fields at fixed offsets, and a nested header
 * class rebuilds a BMP file header so bitmap data stored without one can be decoded.
 * OtherBlockType and TypeOfMark must both be set before Value is assigned, because the setter
 * chooses its byte layout from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Renrilio.InputAccel.CoreUI
{
    /// <summary>
    /// Name, BlockData, ReadData and WriteData come from the base classes; this class only gives
    /// meaning to the bytes in BlockData.
    /// </summary>
    public class MarkOtherNamedBlock : MarkNamedBlock
    {
        /// <summary>
        /// Read only for OIAnnotData blocks. ImageEmbedded, AttachNote and TypedText choose the
        /// single-Int32 layout, and every other mark type, including this TextStamp default,
        /// chooses the point list.
        /// </summary>
        private TypeOfMarks _markType = TypeOfMarks.TextStamp;
        /// <summary>
        /// Set by ReadBlock from the block name, or by callers. It selects the case in both the
        /// Value getter and the setter, and it decides the name WriteBlock stores.
        /// </summary>
        private TypeOfOtherBlocks _otherBlockType;
        public TypeOfOtherBlocks OtherBlockType
        {
            get { return _otherBlockType; }
            set { _otherBlockType = value; }
        }

        public TypeOfMarks TypeOfMark
        {
            get
            {
                return _markType;
            }
            set
            {
                _markType = value;
            }
        }

        /// <summary>
        /// The getter's result type depends on the kind: byte[] for kinds kept raw, or int, bool,
        /// Color, Size, string, List&lt;Point&gt;, a BitmapFrame, a MarkLogFont, or an object[] of
        /// mixed values. The setter expects the same shape back. Hard casts such as (int) or
        /// (object[]) throw InvalidCastException on a wrong type, while cases using 'as byte[]'
        /// store null instead.
        /// </summary>
        public override object Value
        {
            get
            {
                // Every fixed offset read below must lie inside BlockData; the Unpack helpers
                // throw when a field runs past the end.
                switch (_otherBlockType)
                {
                    // Kinds with no decoding here, Unknown among them, return BlockData unchanged.
                    case TypeOfOtherBlocks.Unknown:
                        return BlockData;
                    case TypeOfOtherBlocks.PXUserDataStorage:
                        return BlockData;
                    case TypeOfOtherBlocks.PXPersistentUserData:
                        return BlockData;
                    case TypeOfOtherBlocks.PXDpi:
                        return BlockData;
                    case TypeOfOtherBlocks.PXImageSize:
                        return BlockData;
                    case TypeOfOtherBlocks.OIAnnotData:
                        // Embedded images, attached notes and typed text keep only one Int32 at
                        // offset 0, not a point list.
                        if (_markType == TypeOfMarks.ImageEmbedded ||
                            _markType == TypeOfMarks.AttachNote ||
                            _markType == TypeOfMarks.TypedText)
                        {
                            return UnpackInt32(0);
                        }

                        // After the mark-type branch, the Int32 at offset 4 is the point count,
                        // and X, Y Int32 pairs start at offset 8.
                        var pointCount = UnpackInt32(4);
                        // Rejects a count larger than the number of pairs the array can hold. A
                        // 32-byte block allows (32 - 8) / 8 = 3 points. A negative count passes
                        // this check and gives an empty list.
                        if (pointCount > (BlockData.Length - 8) / 8)
                        {
                            throw new ArgumentException("Point count exceeds the annotation data length.");
                        }
                        var listPoints = new List<Point>();
                        for (var i = 0; i < pointCount; i++)
                        {
                            var p = new Point();
                            p.X = UnpackInt32(8 + 8 * i); // x
                            p.Y = UnpackInt32(12 + 8 * i); // y
                            listPoints.Add(p);
                        }
                        return listPoints;
                    case TypeOfOtherBlocks.OIFileName:
                        return BlockData;
                    case TypeOfOtherBlocks.OIDib:
                        // The block holds bitmap data without its 14-byte file header.
                        // BmpFileHeader works out that header from the bit depth and colour count
                        // inside the data.
                        var bmpHeader = new BmpFileHeader(BlockData);
                        // The capacity is the whole file size, header plus data, so the stream
                        // never has to grow while both are written.
                        using (var ms = new MemoryStream(bmpHeader.BmpFileSize))
                        {
                            bmpHeader.Write(ms);
                            ms.Write(BlockData, 0, BlockData.Length);
                            // Rewinds so that decoding starts at the header that was written
                            // first.
                            ms.Seek(0, SeekOrigin.Begin);
                            // OnLoad decodes all pixels while the stream is still open, so the
                            // returned frame stays usable after the using block disposes the
                            // stream.
                            var decoder = new BmpBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat,
                                BitmapCacheOption.OnLoad);
                            return decoder.Frames[0];
                        }
                    case TypeOfOtherBlocks.OiGroup:
                        // The whole block is decoded with the system default code page; OIIndex is
                        // decoded the same way.
                        return MarkHelper.BytesToString(BlockData, Encoding.Default);
                    case TypeOfOtherBlocks.OIUGroup:
                    {
                        // Layout: an Int32 length of a single-byte copy of the text, then that
                        // copy, then a UTF-16 copy, which is the only part returned. Example:
                        // length 2 in a 10-byte block skips to offset 6 and decodes the last 4
                        // bytes.
                        var singleByteCount = UnpackInt32(0);
                        // A negative or oversized length gives an empty string instead of an
                        // exception.
                        if (singleByteCount >= 0 && singleByteCount <= BlockData.Length - 4)
                        {
                            byte[] data = new byte[BlockData.Length - 4 - singleByteCount];
                            Array.Copy(BlockData, 4 + singleByteCount, data, 0, data.Length);
                            return MarkHelper.BytesToString(data, Encoding.Unicode);
                        }
                        return string.Empty;
                    }

                    case TypeOfOtherBlocks.OIIndex:
                        return MarkHelper.BytesToString(BlockData, Encoding.Default);
                    case TypeOfOtherBlocks.OIText:
                    {
                        // Returns { int from offset 0, ASCII text }. The two Int32s at 4 and 8
                        // that the setter writes are not read back; the byte count sits at 12 and
                        // the text starts at 16.
                        object[] data = new object[2];

                        data[0] = UnpackInt32(0);
                        var n = UnpackInt32(12);
                        // Rejects a negative count or one longer than the bytes after the 16-byte
                        // prefix; for example, n = 5 needs a block of at least 21 bytes.
                        if (n < 0 || n > BlockData.Length - 16)
                        {
                            throw new ArgumentException("Text length exceeds the annotation data length.");
                        }
                        var textBytes = new byte[n];
                        Array.Copy(BlockData, 16, textBytes, 0, n);
                        data[1] = MarkHelper.BytesToString(textBytes, Encoding.ASCII);
                        return data;
                    }
                    case TypeOfOtherBlocks.OIUText:
                    {
                        // Layout: an Int32 count n, then n single-byte characters, then the UTF-16
                        // text, taken to be 2n bytes, so it starts at 4 + n. With n = 2 the block
                        // needs 4 + 3 * 2 = 10 bytes, and the UTF-16 part is bytes 6 to 9.
                        var nCount = UnpackInt32(0);
                        // The bound is computed in long, so a huge n cannot overflow and slip past
                        // the check.
                        if (nCount < 0 || 4L + 3L * nCount > BlockData.Length)
                        {
                            throw new ArgumentException("Text length exceeds the annotation data length.");
                        }
                        var unicodeBytes = new byte[2 * nCount];
                        Array.Copy(BlockData, 4 + nCount, unicodeBytes, 0, unicodeBytes.Length);

                        return MarkHelper.BytesToString(unicodeBytes, Encoding.Unicode);
                    }

                    case TypeOfOtherBlocks.PXRoundRect:
                        {
                            // A WPF Size rejects negative dimensions, so a negative stored Int32
                            // throws ArgumentException here; PXPopupBackground has the same limit.
                            var s = new Size();
                            s.Width = UnpackInt32(0);
                            s.Height = UnpackInt32(4);
                            return s;
                        }
                    case TypeOfOtherBlocks.PXFill:
                        // Four bytes in B, G, R, A order; see UnpackColor.
                        return UnpackColor(0);
                    case TypeOfOtherBlocks.PXFrame:
                    {
                        // Returns { Color, int } from the 8-byte layout the setter writes: colour
                        // at 0, width at 4.
                        object[] data = new object[2];

                        data[0] = UnpackColor(0);
                        data[1] = UnpackInt32(4);
                        return data;
                    }
                    case TypeOfOtherBlocks.PXFrameDash:
                        return UnpackInt32(0);
                    case TypeOfOtherBlocks.PXNoFill:
                        // Any positive Int32 reads as true, and zero or a negative value reads as
                        // false.
                        return UnpackBool(0);
                    case TypeOfOtherBlocks.PXNoFrame:
                    case TypeOfOtherBlocks.PXHighlightNoFrame:
                        return UnpackBool(0);
                    case TypeOfOtherBlocks.PXData:
                        return BlockData;
                    case TypeOfOtherBlocks.PXIsPolyline:
                        return UnpackBool(0); // non zero if polyline
                    case TypeOfOtherBlocks.PXIsClosed:
                        return BlockData;
                    case TypeOfOtherBlocks.PXImageAdjust:
                        return BlockData;
                    case TypeOfOtherBlocks.PXImageMask:
                        return BlockData;
                    case TypeOfOtherBlocks.PXImageTransparencyColor:
                        return UnpackColor(0);
                    case TypeOfOtherBlocks.PXTextSpacing:
                        return BlockData;
                    case TypeOfOtherBlocks.PXTabs:
                        return BlockData;
                    case TypeOfOtherBlocks.PXInsertPosition:
                        return BlockData;
                    case TypeOfOtherBlocks.PXScrollPosition:
                        return BlockData;
                    case TypeOfOtherBlocks.PXPopup:
                        return UnpackBool(0);
                    case TypeOfOtherBlocks.PXCaption:
                        return BlockData;
                    case TypeOfOtherBlocks.PXUCaption:
                        return BlockData;
                    case TypeOfOtherBlocks.PXPopCaption:
                        return BlockData;
                    case TypeOfOtherBlocks.PXUPopCaption:
                        return BlockData;
                    case TypeOfOtherBlocks.PXFont:
                        // Layout: two MarkLogFont records, then a float, then an Int32, read in
                        // that order. Only the second font is returned, but the float and Int32
                        // are still read, so a block too short for them makes the BinaryReader
                        // throw EndOfStreamException.
                        using (var ms = new MemoryStream(BlockData))
                        {
                            var br = new BinaryReader(ms);
                            var data = new MarkLogFont(br);
                            var anno = new MarkLogFont(br);
                            var Weight = br.ReadSingle();
                            var lay = br.ReadInt32();
                            return anno;
                        }
                    case TypeOfOtherBlocks.PXCaptionFont:
                        return BlockData;
                    case TypeOfOtherBlocks.PXPopupBackground:
                    {
                        // Returns { Color at 0, Size from the Int32s at 4 and 8, Int32 at 12 },
                        // matching the 16 bytes the setter writes.
                        var data = new object[3];

                        data[0] = UnpackColor(0);
                        var s = new Size();
                        s.Width = UnpackInt32(4);
                        s.Height = UnpackInt32(8);
                        data[1] = s;
                        data[2] = UnpackInt32(12);
                        return data;
                    }

                    case TypeOfOtherBlocks.PXTextMirror:
                        return BlockData;
                    case TypeOfOtherBlocks.PXIsBox:
                        return UnpackInt32(0);
                    case TypeOfOtherBlocks.PXTextJustification:
                        return UnpackInt32(0);
                    case TypeOfOtherBlocks.PXCaptionInfo:
                        return BlockData;
                    case TypeOfOtherBlocks.PXTextOrientation:
                    {
                        var data = new object[2];

                        data[0] = UnpackInt32(0);
                        data[1] = UnpackInt32(4);
                        return data;
                    }
                    case TypeOfOtherBlocks.PXTextAscent:
                        return UnpackInt32(0);
                    case TypeOfOtherBlocks.PXImageArrowHead:
                    case TypeOfOtherBlocks.PXImageArrowTail:
                    case TypeOfOtherBlocks.PTImageArrowHead:
                    case TypeOfOtherBlocks.PTImageArrowTail:
                    {
                        // Returns { int at 0, Color at 4, Color at 8, ints at 12, 16 and 20 }. The
                        // two zero Int32s the setter adds at 24 and 28 are not read.
                        var data = new object[6];

                        data[0] = UnpackInt32(0);
                        data[1] = UnpackColor(4);
                        data[2] = UnpackColor(8);
                        data[3] = UnpackInt32(12);
                        data[4] = UnpackInt32(16);
                        data[5] = UnpackInt32(20);
                        return data;
                    }
                    case TypeOfOtherBlocks.PTTextVerticalAlignment:
                        return UnpackInt32(0);
                    case TypeOfOtherBlocks.PtLineClosed:
                        return UnpackBool(0);
                    case TypeOfOtherBlocks.PTIsLine:
                        return UnpackBool(0);
                    case TypeOfOtherBlocks.PTImageTransparencyColor:
                    {
                        // Returns { Color at 0, bool read from the Int32 at 4 }.
                        var data = new object[2];

                        data[0] = UnpackColor(0);
                        data[1] = UnpackBool(4);
                        return data;
                    }
                    // Read back raw: the setter takes a Color and writes 16 bytes, but the getter
                    // returns those bytes, not a Color. PTArrowSH behaves the same way.
                    case TypeOfOtherBlocks.PTArrowFill:
                        return BlockData;
                    case TypeOfOtherBlocks.PTArrowSH:
                        return BlockData;
                    case TypeOfOtherBlocks.PTNoArrowFill:
                        return BlockData;
                    case TypeOfOtherBlocks.PXHighlightRoundRect:
                        return BlockData;
                    case TypeOfOtherBlocks.PXHighlightFrame:
                        return BlockData;
                    case TypeOfOtherBlocks.PXHighlightFrameDash:
                        return BlockData;
                    // Take clamps to the bytes present and yields nothing for a negative length,
                    // so a short or damaged prefix gives a shorter or empty string. A block under
                    // four bytes still throws when the length is read.
                    case TypeOfOtherBlocks.NVCExtra:
                        // Skips the 4-byte UTF-8 byte-length prefix the setter writes.
                        return MarkHelper.BytesToString(BlockData.Skip(4).Take(UnpackInt32(0)).ToArray(), Encoding.UTF8);
                    default:
                        return BlockData;
                }
            }
            // Replaces BlockData for the current kind. Cases that call the index overloads of
            // PackInt32, PackBool or PackColor first allocate BlockData at full size, because
            // those overloads write into the existing array. The single-argument overloads replace
            // BlockData with a new 4-byte array.
            set
            {
                switch (_otherBlockType)
                {
                    case TypeOfOtherBlocks.Unknown:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXUserDataStorage:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXPersistentUserData:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXDpi:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXImageSize:
                        BlockData = value as byte[];
                        break;
                    // The branch is chosen from TypeOfMark exactly as in the getter, so the mark
                    // type must be the same when the block is written and when it is read.
                    case TypeOfOtherBlocks.OIAnnotData:
                        if (_markType == TypeOfMarks.ImageEmbedded ||
                            _markType == TypeOfMarks.AttachNote ||
                            _markType == TypeOfMarks.TypedText)
                        {
                            // A fixed 56-byte block with the given Int32 at 0. Every other Int32
                            // is written as zero, so the whole block is zeros except the first
                            // value.
                            BlockData = new byte[56];
                            PackInt32((int)value, 0);
                            PackInt32(0, 4);
                            PackInt32(0, 8);
                            PackInt32(0, 12);
                            PackInt32(0, 16);
                            PackInt32(0, 20);
                            for (var i = 0; i < 8; i++)
                            {
                                PackInt32(0, 24 + 4 * i);
                            }
                        }
                        else
                        {
                            var data = (List<Point>)value;
                            // The size is 8 bytes of counts plus 8 per point: three points give 8
                            // * (3 + 1) = 32 bytes, with counts at 0 and 4 and points at 8 to 31.
                            // Any value other than a List<Point> throws InvalidCastException.
                            BlockData = new byte[8 * (data.Count + 1)];
                            // The count goes to both offset 0 and offset 4; the getter reads only
                            // the copy at 4. X and Y are doubles truncated to Int32.
                            PackInt32(data.Count, 0);
                            PackInt32(data.Count, 4);
                            for (int i = 0; i < data.Count; i++)
                            {
                                PackInt32((int)data[i].X, 8 + 8 * i); // x
                                PackInt32((int)data[i].Y, 12 + 8 * i); // y
                            }
                        }
                        break;
                    case TypeOfOtherBlocks.OIFileName:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.OIDib:
                        // Encodes the bitmap as a complete BMP file, then keeps only the bytes
                        // after the file header, which is the form the getter rebuilds a header
                        // for.
                        using (var ms = new MemoryStream())
                        {
                            var bmpEncoder = new BmpBitmapEncoder();
                            var src = value as BitmapSource;
                            bmpEncoder.Frames.Add(BitmapFrame.Create(src));
                            bmpEncoder.Save(ms);
                            ms.Flush();
                            ms.Seek(0, SeekOrigin.Begin);
                            var buffer = ms.ToArray();
                            // Subtracting BmpFileHeader.SizeOf drops exactly the 14 bytes that
                            // BmpFileHeader.Write produces again when the block is read.
                            BlockData = new byte[buffer.Length - BmpFileHeader.SizeOf];
                            Array.Copy(buffer, BmpFileHeader.SizeOf, BlockData, 0, buffer.Length - BmpFileHeader.SizeOf);
                        }
                        break;
                    case TypeOfOtherBlocks.OiGroup:
                        BlockData = MarkHelper.StringToBytes(value as string, Encoding.Default, 0);
                        break;
                    case TypeOfOtherBlocks.OIUGroup:
                    {
                        // Both parts come from the same string: a Default code-page copy whose
                        // byte length goes at offset 0, then a UTF-16 copy. The getter returns
                        // only the UTF-16 part.
                        var a = value as string;
                        var b = value as string;
                        var c = MarkHelper.StringToBytes(a, Encoding.Default, 0);
                        var d = MarkHelper.StringToBytes(b, Encoding.Unicode, 0);
                        // Example: a 2-byte Default part and a 4-byte UTF-16 part give 4 + 2 + 4 =
                        // 10 bytes, with 2 stored at offset 0.
                        BlockData = new byte[4 + c.Length + d.Length];
                        PackInt32(c.Length, 0);
                        Array.Copy(c, 0, BlockData, 4, c.Length);
                        Array.Copy(d, 0, BlockData, 4 + c.Length, d.Length);
                    }
                        break;
                    case TypeOfOtherBlocks.OIIndex:
                        BlockData = MarkHelper.StringToBytes(value as string, Encoding.Default, 0);
                        break;
                    case TypeOfOtherBlocks.OIText:
                    {
                        // Expects object[] { int, string }. The int goes to offset 0, the
                        // constants 1000 and 360 to offsets 4 and 8, then the ASCII byte count at
                        // 12 and the bytes from 16, so a 3-byte encoding gives a 19-byte block.
                        var data = (object[])value;
                        var work0 = (int)data[0];
                        var s = data[1] as string;
                        var b = MarkHelper.StringToBytes(s, Encoding.ASCII, 0);
                        BlockData = new byte[16 + b.Length];
                        PackInt32(work0, 0);
                        PackInt32(1000, 4);
                        PackInt32(360, 8);
                        PackInt32(b.Length, 12);
                        Array.Copy(b, 0, BlockData, 16, b.Length);
                        break;
                    }
                    case TypeOfOtherBlocks.OIUText:
                        {
                            // The ASCII byte count stored at 0 is the n the getter uses to find
                            // the UTF-16 part at 4 + n and to size it at 2n. A 2-byte ASCII part
                            // and a 4-byte UTF-16 part make a 10-byte block.
                            var s = value as string;
                            var asciiBytes = MarkHelper.StringToBytes(s, Encoding.ASCII, 0);
                            var unicodeBytes = MarkHelper.StringToBytes(s, Encoding.Unicode, 0);
                            BlockData = new byte[4 + asciiBytes.Length + unicodeBytes.Length];
                            PackInt32(asciiBytes.Length, 0);
                            Array.Copy(asciiBytes, 0, BlockData, 4, asciiBytes.Length);
                            Array.Copy(unicodeBytes, 0, BlockData, 4 + asciiBytes.Length, unicodeBytes.Length);
                            break;
                        }

                    case TypeOfOtherBlocks.PXRoundRect:
                        {
                            // Width and height are doubles truncated to Int32, so 10.7 is stored
                            // as 10.
                            var s = (Size)value;
                            BlockData = new byte[8];
                            PackInt32((int)s.Width, 0);
                            PackInt32((int)s.Height, 4);
                        }
                        break;
                    case TypeOfOtherBlocks.PXFill:
                        {
                            // Replaces BlockData with a new 4-byte B, G, R, A array.
                            PackColor((Color)value);
                        }
                        break;
                    case TypeOfOtherBlocks.PXFrame:
                    {
                        // Expects object[] { Color, int }; other element types throw
                        // InvalidCastException.
                        var data = (object[])value;
                        var col = (Color)data[0];
                        BlockData = new byte[8];
                        PackColor(col, 0);
                        var width = (int)data[1];
                        PackInt32(width, 4);
                    }
                        break;
                    case TypeOfOtherBlocks.PXFrameDash:
                        // Replaces BlockData with the four bytes of the Int32.
                        PackInt32((int)value);
                        break;
                    case TypeOfOtherBlocks.PXNoFill:
                        // Stored as Int32 1 or 0 in a new 4-byte array.
                        PackBool((bool)value);
                        break;
                    case TypeOfOtherBlocks.PXNoFrame:
                    case TypeOfOtherBlocks.PXHighlightNoFrame:
                        PackBool((bool)value);
                        break;
                    case TypeOfOtherBlocks.PXData:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXIsPolyline:
                        // non zero if polyline
                        PackBool((bool)value);
                        break;
                    case TypeOfOtherBlocks.PXIsClosed:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXImageAdjust:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXImageMask:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXImageTransparencyColor:
                        {
                            var col = (Color)value;
                            PackColor(col);
                        }
                        break;
                    case TypeOfOtherBlocks.PXTextSpacing:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXTabs:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXInsertPosition:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXScrollPosition:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXPopup:
                        PackBool((bool)value);
                        break;
                    case TypeOfOtherBlocks.PXCaption:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXUCaption:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXPopCaption:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXUPopCaption:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXFont:
                        using (var ms = new MemoryStream())
                        {
                            // The value is object[] { MarkLogFont, MarkLogFont, float, int }, in
                            // this order, or the single MarkLogFont the getter returns, which
                            // replaces only the second font of the current block. Any other type
                            // throws InvalidCastException.
                            var data = value as object[];
                            var bw = new BinaryWriter(ms);
                            if (data == null)
                            {
                                ((MarkLogFont)value).Write(bw);
                                // Copies the new font over the bytes that start at
                                // MarkLogFont.SizeOf, keeping the first font and the trailing
                                // float and Int32. BlockData must already hold a full block, or
                                // CopyTo throws. The break leaves the using block, which disposes
                                // the stream.
                                ms.ToArray().CopyTo(BlockData, MarkLogFont.SizeOf);
                                break;
                            }
                            var logBase = (MarkLogFont)data[0];
                            var ano = (MarkLogFont)data[1];
                            var fw = (float)data[2];
                            var sm = (int)data[3];
                            // Written in the same order the getter reads: base font, second font,
                            // float, Int32.
                            logBase.Write(bw);
                            ano.Write(bw);
                            bw.Write(fw);
                            bw.Write(sm);
                            BlockData = ms.ToArray();
                        }
                        break;
                    case TypeOfOtherBlocks.PXCaptionFont:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXPopupBackground:
                        {
                            // Expects object[] { Color, Size, int }. Width and height are
                            // truncated to Int32 and stored at offsets 4 and 8.
                            var data = (object[])value;
                            var col = (Color)data[0];
                            BlockData = new byte[16];
                            PackColor(col, 0);
                            var s = (Size)data[1];
                            var a = (int)data[2];
                            PackInt32((int)s.Width, 4);
                            PackInt32((int)s.Height, 8);
                            PackInt32(a, 12);
                        }
                        break;
                    case TypeOfOtherBlocks.PXTextMirror:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXIsBox:
                        // non zero if box
                        PackInt32((int)value);
                        break;
                    case TypeOfOtherBlocks.PXTextJustification:
                        PackInt32((int)value);
                        break;
                    case TypeOfOtherBlocks.PXCaptionInfo:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXTextOrientation:
                    {
                        var data = (object[])value;
                        var a = (int)data[0];
                        var b = (int)data[1];
                        BlockData = new byte[8];
                        PackInt32(a, 0);
                        PackInt32(b, 4);
                    }
                        break;
                    case TypeOfOtherBlocks.PXTextAscent:
                        PackInt32((int)value);
                        break;
                    case TypeOfOtherBlocks.PXImageArrowHead:
                    case TypeOfOtherBlocks.PXImageArrowTail:
                    case TypeOfOtherBlocks.PTImageArrowHead:
                    case TypeOfOtherBlocks.PTImageArrowTail:
                    {
                        var data = (object[])value;
                        // 32 bytes: the six values at offsets 0 to 20, then zeros at 24 and 28.
                        BlockData = new byte[32];
                        var arrowSize = (int)data[0];
                        PackInt32(arrowSize, 0);
                        var col1 = (Color)data[1];
                        PackColor(col1, 4);
                        var col2 = (Color)data[2];
                        PackColor(col2, 8);
                        var val0 = (int)data[3];
                        PackInt32(val0, 12);
                        var val1 = (int)data[4];
                        PackInt32(val1, 16);
                        var val2 = (int)data[5];
                        PackInt32(val2, 20);
                        PackInt32(0, 24);
                        PackInt32(0, 28);
                    }
                        break;
                    case TypeOfOtherBlocks.PTTextVerticalAlignment:
                        PackInt32((int)value);
                        break;
                    case TypeOfOtherBlocks.PtLineClosed:
                        PackBool((bool)value);
                        break;
                    case TypeOfOtherBlocks.PTIsLine:
                        PackBool((bool)value);
                        break;
                    case TypeOfOtherBlocks.PTImageTransparencyColor:
                    {
                        var data = (object[])value;
                        // 8 bytes: the Color at 0 and the bool as an Int32 at 4.
                        BlockData = new byte[8];
                        PackColor((Color)data[0], 0);
                        PackBool((bool)data[1], 4);
                    }
                        break;
                    case TypeOfOtherBlocks.PTArrowFill:
                        // 16 bytes: the Color at 0 and three zero Int32s after it.
                        BlockData = new byte[16];
                        PackColor((Color)value, 0);
                        PackInt32(0, 4);
                        PackInt32(0, 8);
                        PackInt32(0, 12);
                        break;

                    case TypeOfOtherBlocks.PTArrowSH:
                        BlockData = new byte[16];
                        PackColor((Color)value, 0);
                        PackInt32(0, 4);
                        PackInt32(0, 8);
                        PackInt32(0, 12);
                        break;
                    case TypeOfOtherBlocks.PTNoArrowFill:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXHighlightRoundRect:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXHighlightFrame:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.PXHighlightFrameDash:
                        BlockData = value as byte[];
                        break;
                    case TypeOfOtherBlocks.NVCExtra:
                    {
                        var s = value as string;
                        var b = MarkHelper.StringToBytes(s, Encoding.UTF8, 0);
                        // The UTF-8 byte length goes at 0, followed by the bytes; the getter reads
                        // that length to know how many bytes to decode.
                        BlockData = new byte[4 + b.Length];
                        PackInt32(b.Length, 0);
                        Array.Copy(b, 0, BlockData, 4, b.Length);
                    }
                        break;
                    default:
                        // Kinds without a case store the value as a byte[], or null when it is not
                        // one.
                        BlockData = value as byte[];
                        break;
                }
            }
        }

        /// <summary>
        /// Reports this block to the base class as a named block.
        /// </summary>
        protected override TypeOfMarkBlock MarkBlockType
        {
            get { return TypeOfMarkBlock.NamedBlock; }
        }

        /// <summary>
        /// Maps the names stored with each block to block kinds. ReadBlock looks names up here, and
        /// WriteBlock searches the table in reverse, so a kind can only be written under its entry
        /// here. Each kind except Unknown appears once. Keys use the default comparer, so lookups
        /// are case-sensitive.
        /// </summary>
        static Dictionary<string, TypeOfOtherBlocks> _otherTypes = new Dictionary<string, TypeOfOtherBlocks>()
        {
            {"PxStorag", TypeOfOtherBlocks.PXUserDataStorage},
            {"PxPUData", TypeOfOtherBlocks.PXPersistentUserData},
            {"PxDPI", TypeOfOtherBlocks.PXDpi},
            {"PxImSize", TypeOfOtherBlocks.PXImageSize},
            {"OiAnoDat", TypeOfOtherBlocks.OIAnnotData},
            {"OiFilNam", TypeOfOtherBlocks.OIFileName},
            {"OiDIB", TypeOfOtherBlocks.OIDib},    
            {"OiGroup", TypeOfOtherBlocks.OiGroup},
            {"OiUGroup", TypeOfOtherBlocks.OIUGroup},
            {"OiIndex", TypeOfOtherBlocks.OIIndex},
            {"OiAnText", TypeOfOtherBlocks.OIText},
            {"OiUText", TypeOfOtherBlocks.OIUText},
            {"PxRndRct", TypeOfOtherBlocks.PXRoundRect},
            {"PxFill", TypeOfOtherBlocks.PXFill},
            {"PxFrame", TypeOfOtherBlocks.PXFrame},
            {"PxFrDash", TypeOfOtherBlocks.PXFrameDash},
            {"PxHideFr", TypeOfOtherBlocks.PXNoFrame},
            {"PxHideFl", TypeOfOtherBlocks.PXNoFill},
            {"PxData", TypeOfOtherBlocks.PXData},
            {"PxIsPoly", TypeOfOtherBlocks.PXIsPolyline},
            {"PxClosed", TypeOfOtherBlocks.PXIsClosed},
            {"PxImAdjs", TypeOfOtherBlocks.PXImageAdjust},
            {"PxImMask", TypeOfOtherBlocks.PXImageMask},
            {"PxImTrns", TypeOfOtherBlocks.PXImageTransparencyColor},
            {"PxArrwHd", TypeOfOtherBlocks.PXImageArrowHead},
            {"PxArrwTl", TypeOfOtherBlocks.PXImageArrowTail},
            {"PxTxSpac", TypeOfOtherBlocks.PXTextSpacing},
            {"PxTxTabs", TypeOfOtherBlocks.PXTabs},
            {"PxTxNsrt", TypeOfOtherBlocks.PXInsertPosition},
            {"PxTxScPs", TypeOfOtherBlocks.PXScrollPosition},
            {"PxPopup", TypeOfOtherBlocks.PXPopup},
            {"PxCapTxt", TypeOfOtherBlocks.PXCaption},
            {"PxUCapTx", TypeOfOtherBlocks.PXUCaption},
            {"PxPopCap", TypeOfOtherBlocks.PXPopCaption},
            {"PxUPopCp", TypeOfOtherBlocks.PXUPopCaption},
            {"PxTxtFnt", TypeOfOtherBlocks.PXFont},
            {"PxCapFnt", TypeOfOtherBlocks.PXCaptionFont},
            {"PxPopBck", TypeOfOtherBlocks.PXPopupBackground},
            {"PxMirror", TypeOfOtherBlocks.PXTextMirror},
            {"PxIsBox", TypeOfOtherBlocks.PXIsBox},
            {"PxTxJust", TypeOfOtherBlocks.PXTextJustification},
            {"PxCapInf", TypeOfOtherBlocks.PXCaptionInfo},
            {"PxTextOr", TypeOfOtherBlocks.PXTextOrientation},
            {"PxTextAs", TypeOfOtherBlocks.PXTextAscent},
            {"PtArrwHd", TypeOfOtherBlocks.PTImageArrowHead},
            {"PtArrwTl", TypeOfOtherBlocks.PTImageArrowTail},
            {"PtTxVtAl", TypeOfOtherBlocks.PTTextVerticalAlignment},
            {"PtLnClsd", TypeOfOtherBlocks.PtLineClosed},
            {"PtIsLine", TypeOfOtherBlocks.PTIsLine},
            {"PtImTrns", TypeOfOtherBlocks.PTImageTransparencyColor},
            {"PtArrwFl", TypeOfOtherBlocks.PTArrowFill},
            {"PtNoArFl", TypeOfOtherBlocks.PTNoArrowFill},
            {"PxArrwSh", TypeOfOtherBlocks.PTArrowSH},
            {"PxHRndRc", TypeOfOtherBlocks.PXHighlightRoundRect},
            {"PxHFrame", TypeOfOtherBlocks.PXHighlightFrame},
            {"PxHFrDsh", TypeOfOtherBlocks.PXHighlightFrameDash},
            {"PxHHidFr", TypeOfOtherBlocks.PXHighlightNoFrame},
            {"NVCExtra", TypeOfOtherBlocks.NVCExtra}
        };

        #region Overrides of MarkNamedBlock

        /// <summary>
        /// Reads the name and raw bytes first, then derives the kind from the name. A name missing
        /// from the table leaves OtherBlockType as it was, and Value then decodes the bytes by that
        /// earlier kind.
        /// </summary>
        protected override void ReadBlock(BinaryReader reader)
        {
            ReadData(reader);
            if (_otherTypes.ContainsKey(Name))
                _otherBlockType = _otherTypes[Name];
        }

        protected override void WriteBlock(BinaryWriter writer)
        {
            // Overwrites Name from the current kind before writing, so the stored name follows
            // OtherBlockType. A kind with no table entry, such as Unknown, gets FirstOrDefault's
            // null.
            this.Name = _otherTypes.Keys.Where(key => _otherTypes[key] == _otherBlockType).FirstOrDefault();
            WriteData(writer);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Replaces BlockData with a new four-byte array in BitConverter's platform byte order.
        /// </summary>
        private void PackInt32(Int32 data)
        {
            BlockData = BitConverter.GetBytes(data);
        }

        /// <summary>
        /// Writes into the existing BlockData, which must have four bytes free from startIndex;
        /// Array.Copy throws otherwise.
        /// </summary>
        private void PackInt32(Int32 data, Int32 startIndex)
        {
            Array.Copy(BitConverter.GetBytes(data), 0, BlockData, startIndex, 4);
        }

        /// <summary>
        /// Reads four bytes at startIndex; BitConverter throws when they run past the end of the
        /// array.
        /// </summary>
        private Int32 UnpackInt32(Int32 startIndex)
        {
            return BitConverter.ToInt32(BlockData, startIndex);
        }

        /// <summary>
        /// true becomes 1 and false becomes 0, in a new four-byte BlockData.
        /// </summary>
        private void PackBool(bool data)
        {
            var tmpInt32 = data ? 1 : 0;
            PackInt32(tmpInt32);
        }

        private void PackBool(bool data, Int32 startIndex)
        {
            var tmpInt32 = data ? 1 : 0;
            PackInt32(tmpInt32, startIndex);
        }

        /// <summary>
        /// Only values above zero are true, so a stored -1 reads as false.
        /// </summary>
        private bool UnpackBool(Int32 startIndex)
        {
            return UnpackInt32(startIndex) > 0;
        }

        /// <summary>
        /// The byte order is B, G, R, A, the same order UnpackColor reads.
        /// </summary>
        private void PackColor(Color color)
        {
            BlockData = new byte[4];
            BlockData[0] = color.B;
            BlockData[1] = color.G;
            BlockData[2] = color.R;
            BlockData[3] = color.A;
        }

        /// <summary>
        /// Builds the same four bytes and copies them into the existing BlockData at startIndex,
        /// which must leave room for all four.
        /// </summary>
        private void PackColor(Color color, Int32 startIndex)
        {
            var blockData = new byte[4];
            blockData[0] = color.B;
            blockData[1] = color.G;
            blockData[2] = color.R;
            blockData[3] = color.A;
            blockData.CopyTo(BlockData, startIndex);
        }

        /// <summary>
        /// Reads B, G, R, A from four consecutive bytes; an index past the end throws
        /// IndexOutOfRangeException.
        /// </summary>
        private Color UnpackColor(Int32 startIndex)
        {
            return new Color
            {
                B = BlockData[startIndex + 0],
                G = BlockData[startIndex + 1],
                R = BlockData[startIndex + 2],
                A = BlockData[startIndex + 3],
            };
        }

        #endregion

        /// <summary>
        /// Works out the file header that goes in front of stored bitmap data: the total file size
        /// and the offset of the pixels, taken from fields of the info header at the start of that
        /// data.
        /// </summary>
        class BmpFileHeader
        {
            int bfsize;
            int bfoffBits;

            public BmpFileHeader(byte[] bmpinfo)
            {
                int bfclrusedRGB = 0;
                
                // Reads the bits-per-pixel byte at offset 14 and the used-colour byte at offset 32
                // of the info header.
                var wBitCount = bmpinfo[14];
                var dwClrUsed = bmpinfo[32];

                // With no used-colour count, the palette size follows the bit depth: 1, 4 and 8
                // bits give 2, 16 and 256 entries, while 16, 24, 32 and any other depth give none.
                if (dwClrUsed == 0)
                {
                    switch (wBitCount)
                    {
                        case 1:
                            bfclrusedRGB = 2;
                            break;
                        case 4:
                            bfclrusedRGB = 16;
                            break;
                        case 8:
                            bfclrusedRGB = 256;
                            break;
                        case 16:
                        case 24:
                        case 32:
                            bfclrusedRGB = 0;
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // A non-zero count is used directly as the palette size.
                    bfclrusedRGB = (int)dwClrUsed;
                }

                // The file size is the 14-byte header plus all the stored bytes.
                bfsize = SizeOf + bmpinfo.Length;
                // Pixels start after the 14-byte file header, a 40-byte info header and four bytes
                // per palette entry; 8 bits with no count gives 54 + 256 * 4 = 1078.
                bfoffBits = 54 + bfclrusedRGB * 4;
            }

            static public int SizeOf
            {
                get { return 14; }
            }

            public int BmpFileSize
            {
                get { return bfsize; }
            }

            /// <summary>
            /// Writes 14 bytes, matching SizeOf: the two-byte type value, the Int32 file size, an
            /// Int32 zero for the reserved fields, and the Int32 pixel offset. The BinaryWriter is
            /// not disposed, which leaves the caller's stream open.
            /// </summary>
            public void Write(Stream stream)
            {
                var w = new BinaryWriter(stream);
                UInt16 bfType = 19778;
                w.Write(bfType);
                w.Write(bfsize);
                w.Write(0);
                w.Write(bfoffBits);
            }
        }
    }
}
