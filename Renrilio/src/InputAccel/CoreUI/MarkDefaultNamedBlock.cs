/*
 * Gives typed access to named data blocks whose names come from a fixed table. ReadBlock reads the
 * raw name and bytes through MarkNamedBlock and looks the name up to set DefaultBlockType.
 * WriteBlock does the reverse lookup to recover the name before writing. Value converts between
 * BlockData and a .NET value based on DefaultBlockType, so that type must be set before Value is
 * read or assigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace Renrilio.InputAccel.CoreUI
{
	public class MarkDefaultNamedBlock : MarkNamedBlock
	{
		/// <summary>
		/// Keys are matched exactly and case-sensitively against the name after trailing NULs are
		/// trimmed. Each enum value has one key, which is what lets WriteBlock find the name.
		/// </summary>
		private static Dictionary<string, TypeOfDefaultBlocks> _defaultTypes = new Dictionary<string, TypeOfDefaultBlocks>()
		{
			{ "PxStorag", TypeOfDefaultBlocks.PXUserDataStorage},
			{ "PxPUData", TypeOfDefaultBlocks.PXPersistentUserData},
			{ "PxVerStr", TypeOfDefaultBlocks.PXVersion},
			{ "PxDocDat", TypeOfDefaultBlocks.PXDocData},
			{ "PxDPI",    TypeOfDefaultBlocks.PXDpi},
			{ "PxImSize", TypeOfDefaultBlocks.PXImageSize},
			{ "OiGroup",  TypeOfDefaultBlocks.OIGroup},
			{ "OiUGroup", TypeOfDefaultBlocks.OIUGroup},
			{ "OiIndex",  TypeOfDefaultBlocks.OIIndex}
		};

		private TypeOfDefaultBlocks _defaultBlockType;
		public TypeOfDefaultBlocks DefaultBlockType { get { return _defaultBlockType; } set { _defaultBlockType = value; } }

		public override object Value
		{
			get
			{
				// Kinds with no decoding, including Unknown and any value not listed, return the
				// raw bytes.
				switch (_defaultBlockType)
				{
					case TypeOfDefaultBlocks.Unknown:
					case TypeOfDefaultBlocks.PXUserDataStorage:
					case TypeOfDefaultBlocks.PXPersistentUserData:
						return BlockData;

					case TypeOfDefaultBlocks.PXVersion:
						return MarkHelper.BytesToString(BlockData, Encoding.ASCII);

					case TypeOfDefaultBlocks.PXDocData:
						return 0;

					case TypeOfDefaultBlocks.PXDpi:
						using (MemoryStream memoryStream = new MemoryStream(BlockData))
						{
							BinaryReader reader = new BinaryReader(memoryStream);
							// The data is four Int32s: a horizontal resolution and its divider,
							// then a vertical pair. A zero divider counts as 1, and the division
							// is integer, so 600 over 2 gives 300 and 301 over 2 gives 150.
							int horizontalResolution = reader.ReadInt32();
							int horizontalDivider = reader.ReadInt32();
							int verticalResolution = reader.ReadInt32();
							int verticalDivider = reader.ReadInt32();
							if (horizontalDivider == 0)
							{
								horizontalDivider = 1;
							}
							if (verticalDivider == 0)
							{
								verticalDivider = 1;
							}
							return new Point { X = horizontalResolution / horizontalDivider, Y = verticalResolution / verticalDivider };
						}

					case TypeOfDefaultBlocks.PXImageSize:
						using (MemoryStream memoryStream = new MemoryStream(BlockData))
						{
							BinaryReader reader = new BinaryReader(memoryStream);
							// Width comes first, then height, each as an Int32; fewer than 8 bytes
							// makes ReadInt32 throw EndOfStreamException.
							return new Size { Width = reader.ReadInt32(), Height = reader.ReadInt32() };
						}

					case TypeOfDefaultBlocks.OIGroup:
						return MarkHelper.BytesToString(BlockData, Encoding.Default);

					case TypeOfDefaultBlocks.OIUGroup:
						return BlockData;

					case TypeOfDefaultBlocks.OIIndex:
						return MarkHelper.BytesToString(BlockData, Encoding.Default);
					default:
						return BlockData;
				}
			}
			set
			{
				// A kind with no case leaves BlockData unchanged. For the byte kinds, a value that
				// is not a byte array stores null, which also sets DataSize to 0.
				switch (_defaultBlockType)
				{
					case TypeOfDefaultBlocks.Unknown:
						BlockData = value as byte[];
						break;
					case TypeOfDefaultBlocks.PXUserDataStorage:
						BlockData = value as byte[];
						break;
					case TypeOfDefaultBlocks.PXPersistentUserData:
						BlockData = value as byte[];
						break;
					case TypeOfDefaultBlocks.PXVersion:
						string version = value as string;
						BlockData = MarkHelper.StringToBytes(version, Encoding.Default, 0);
						break;
					case TypeOfDefaultBlocks.PXDocData:
						using (MemoryStream memoryStream = new MemoryStream())
						{
							BinaryWriter writer = new BinaryWriter(memoryStream);
							// The value must be a boxed int; any other type makes the unboxing
							// throw InvalidCastException.
							int documentType = (int)value;
							writer.Write(documentType);
							BlockData = memoryStream.ToArray();
						}
						break;
					case TypeOfDefaultBlocks.PXDpi:
						using (MemoryStream memoryStream = new MemoryStream())
						{
							BinaryWriter writer = new BinaryWriter(memoryStream);
							// Each axis is written as its integer part over a divider of 1, so
							// 300.7 is stored as 300 and 1 and the fraction is lost.
							Point resolutions = (Point)value;
							if (resolutions.X.Equals(Math.Truncate(resolutions.X)))
							{
								writer.Write((int)resolutions.X);
								writer.Write(1);
							}
							else
							{
								writer.Write((int)resolutions.X);
								writer.Write(1);
							}
							if (resolutions.Y.Equals(Math.Truncate(resolutions.Y)))
							{
								writer.Write((int)resolutions.Y);
								writer.Write(1);
							}
							else
							{
								writer.Write((int)resolutions.Y);
								writer.Write(1);
							}
							BlockData = memoryStream.ToArray();
						}
						break;
					case TypeOfDefaultBlocks.PXImageSize:
						using (MemoryStream memoryStream = new MemoryStream())
						{
							BinaryWriter writer = new BinaryWriter(memoryStream);
							Size imageSize = (Size)value;
							// The casts truncate each dimension toward zero.
							writer.Write((int)imageSize.Width);
							writer.Write((int)imageSize.Height);
							BlockData = memoryStream.ToArray();
						}
						break;
					case TypeOfDefaultBlocks.OIGroup:
						BlockData = MarkHelper.StringToBytes(value as string, Encoding.Default, 0);
						break;
					case TypeOfDefaultBlocks.OIUGroup:
						BlockData = value as byte[];
						break;
					case TypeOfDefaultBlocks.OIIndex:
						BlockData = MarkHelper.StringToBytes(value as string, Encoding.Default, 0);
						break;
				}
			}
		}

		protected override TypeOfMarkBlock MarkBlockType
		{
			get { return TypeOfMarkBlock.DefaultNamedBlock; }
		}

		protected override void ReadBlock(BinaryReader reader)
		{
			ReadData(reader);
			// A name that is not in the table gives Unknown.
			_defaultTypes.TryGetValue(Name, out _defaultBlockType);
		}

		protected override void WriteBlock(BinaryWriter writer)
		{
			// Reverse lookup in the name table; a type with no key leaves Name null.
			Name = _defaultTypes.Keys.Where(key => _defaultTypes[key] == _defaultBlockType).FirstOrDefault();

			WriteData(writer);
		}
	}
}
