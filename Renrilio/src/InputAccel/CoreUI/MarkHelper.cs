/*
 * Converts strings to and from zero-padded byte fields, and packs a list of mark blocks into one
 * byte array and back. Encode writes an 8-byte header and then the output of each block's Write.
 * Decode checks that header, reads blocks until the data runs out, and passes each attribute
 * record's mark type on to the named blocks after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;

namespace Renrilio.InputAccel.CoreUI
{
	public static class MarkHelper
	{
		public static byte[] StringToBytes(string source, Encoding encoding, int minSize)
		{
			// The new array is zero-filled, so a short string is padded to minSize: "PxDPI" in
			// ASCII with minSize 8 gives 5 bytes and 3 zeros. A longer string is not cut here.
			byte[] bytes = new byte[Math.Max(encoding.GetByteCount(source.ToCharArray(), 0, source.Length), minSize)];
			encoding.GetBytes(source, 0, source.Length, bytes, 0);
			return bytes;
		}

		public static string BytesToString(byte[] bytes, Encoding encoding)
		{
			char[] chars = new char[encoding.GetCharCount(bytes, 0, bytes.Length)];
			encoding.GetChars(bytes, 0, bytes.Length, chars, 0);
			// Trimming trailing NULs removes the padding that StringToBytes adds.
			return new string(chars).TrimEnd('\0');
		}

		public static byte[] Encode(List<MarkBlock> marks)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				BinaryWriter writer = new BinaryWriter(memoryStream);
				writer.Write(0);
				writer.Write(1);
				foreach (MarkBlock mark in marks)
				{
					mark.Write(writer);
				}

				return memoryStream.ToArray();
			}
		}

		public static List<MarkBlock> Decode(byte[] data)
		{
			if (data == null)
			{
				return null;
			}

			BinaryReader reader = new BinaryReader(new MemoryStream(data));
			reader.ReadInt32();
			// Only the second header Int32 is checked, and it must be 1, as Encode writes.
			if (reader.ReadInt32() != 1)
			{
				return null;
			}

			List<MarkBlock> marks = new List<MarkBlock>();
			MarkAttributes attributes = null;

			while (!reader.EndOfStream())
			{
				try
				{
					MarkBlock markBlock = MarkBlock.Read(reader);
					if (markBlock is MarkAttributes)
					{
						attributes = markBlock as MarkAttributes;
					}
					else if ((markBlock is MarkOtherNamedBlock) && attributes != null)
					{
						MarkOtherNamedBlock otherNamedBlock = markBlock as MarkOtherNamedBlock;
						// A named block takes the mark type of the latest attribute record before
						// it; one that comes before any attribute record keeps its own.
						otherNamedBlock.TypeOfMark = attributes.TypeOfMark;
					}
					// Null results from unrecognised blocks are left out.
					if (markBlock != null)
					{
						marks.Add(markBlock);
					}
				}
				catch (EndOfStreamException)
				{
					// A truncated block ends decoding, and the blocks already read are still
					// returned.
					break;
				}
			}

			return marks;
		}

		private static bool EndOfStream(this BinaryReader reader)
		{
			return (reader.BaseStream.CanSeek && reader.PeekChar() == -1);
		}
	}
}
