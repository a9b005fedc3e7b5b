/*
 * Stores a named block of variable length as an 8-byte ASCII name, an Int32 byte count and that
 * many data bytes. Subclasses call ReadData and WriteData from their ReadBlock and WriteBlock.
 */
using System;
using System.IO;
using System.Text;

namespace Renrilio.InputAccel.CoreUI
{
	public abstract class MarkNamedBlock : MarkBlock
	{
		private byte[] _blockData;
		private int _dataSize = 0;

		protected MarkNamedBlock()
		{
		}

		/// <summary>
		/// Counts only the fixed 12 bytes of name and length; the data bytes come after and are not
		/// part of this size.
		/// </summary>
		public static int SizeOf
		{
			get { return 12; }
		}
		public int DataSize
		{
			get { return _dataSize; }
		}
		protected string Name { get; set; }
		protected byte[] BlockData
		{
			get { return _blockData; }
			set
			{
				if (value == null)
				{
					_dataSize = 0;
				}
				else
				{
					_dataSize = value.Length;
				}
				_blockData = value;
			}
		}
		public abstract object Value { get; set; }

		protected void ReadData(BinaryReader reader)
		{
			Name = MarkHelper.BytesToString(reader.ReadBytes(8), Encoding.ASCII);
			_dataSize = reader.ReadInt32();
			if (_dataSize > 0)
			{
				int count = _dataSize;
				// Reads no further than the stream holds, but DataSize keeps the declared count.
				// For example, 100 declared with 40 bytes left reads 40 bytes while DataSize stays
				// 100.
				if (reader.BaseStream.CanSeek)
				{
					long remaining = Math.Max(0L, reader.BaseStream.Length - reader.BaseStream.Position);
					if (count > remaining)
					{
						count = (int)remaining;
					}
				}
				_blockData = reader.ReadBytes(count);
			}
			else
			{
				_blockData = null;
			}
		}

		protected void WriteData(BinaryWriter writer)
		{
			// Exactly 8 name bytes are written: shorter names are zero-padded and longer ones are
			// cut.
			writer.Write(MarkHelper.StringToBytes(Name, Encoding.ASCII, 8), 0, 8);
			if (_blockData != null)
			{
				writer.Write(_blockData.Length);
				writer.Write(_blockData);
			}
			else
			{
				writer.Write(0);
			}
		}
	}
}
