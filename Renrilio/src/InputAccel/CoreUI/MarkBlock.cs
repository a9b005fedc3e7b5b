/*
 * Frames every mark record as an Int32 block type and an Int32 size, followed by a body that the
 * subclass reads or writes. Read picks the subclass from the type and checks the size. Write takes
 * the size from the same SizeOf values, so a record it writes passes Read's check.
 */
using System;
using System.IO;

namespace Renrilio.InputAccel.CoreUI
{
	public abstract class MarkBlock
	{
		protected MarkBlock()
		{
		}

		protected abstract TypeOfMarkBlock MarkBlockType { get; }
		protected abstract void ReadBlock(BinaryReader reader);
		protected abstract void WriteBlock(BinaryWriter writer);

		/// <summary>
		/// Returns null for an unknown type or a size that does not match the expected record, and
		/// in that case the body is skipped by the size in the header.
		/// </summary>
		public static MarkBlock Read(BinaryReader reader)
		{
			TypeOfMarkBlock type = (TypeOfMarkBlock)reader.ReadInt32(); ;
			int size = reader.ReadInt32();

			MarkBlock mark = null;

			switch (type)
			{
				case TypeOfMarkBlock.DefaultNamedBlock:
					if (size == MarkNamedBlock.SizeOf)
					{
						mark = new MarkDefaultNamedBlock();
						mark.ReadBlock(reader);
					}
					break;

				case TypeOfMarkBlock.MarkAttribute:
					if (size == MarkAttributes.SizeOf)
					{
						mark = new MarkAttributes();
						mark.ReadBlock(reader);
					}
					break;

				case TypeOfMarkBlock.NamedBlock:
					if (size == MarkNamedBlock.SizeOf)
					{
						mark = new MarkOtherNamedBlock();
						mark.ReadBlock(reader);
					}
					break;
			}

			// A block that was read needs no skip because its ReadBlock has already moved past the
			// body; a negative size is never skipped.
			if (mark == null && size > 0)
			{
				reader.BaseStream.Seek(size, SeekOrigin.Current);
			}

			return mark;
		}

		public void Write(BinaryWriter writer)
		{
			writer.Write((Int32)MarkBlockType);
			Int32 size = 0;
			// A type with no case gets size 0, which Read treats as nothing to skip.
			switch (MarkBlockType)
			{
				case TypeOfMarkBlock.DefaultNamedBlock:
					size = MarkNamedBlock.SizeOf;
					break;
				case TypeOfMarkBlock.MarkAttribute:
					size = MarkAttributes.SizeOf;
					break;
				case TypeOfMarkBlock.NamedBlock:
					size = MarkNamedBlock.SizeOf;
					break;
			}
			writer.Write(size);
			WriteBlock(writer);
		}
	}
}
