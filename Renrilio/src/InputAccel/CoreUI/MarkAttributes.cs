/*
 * Holds the drawing attributes of one mark (kind, bounds, two colours, flags, line size, font,
 * time, visibility) and converts them to and from a fixed binary record. MarkBlock.Read calls
 * ReadBlock only after the header size matches SizeOf, and MarkBlock.Write writes that header
 * before WriteBlock. Because of this, ReadBlock, WriteBlock and SizeOf must keep the same field
 * order and byte count. MarkHelper.Decode copies TypeOfMark from each record onto the named blocks
 * that follow it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace Renrilio.InputAccel.CoreUI
{
	public class MarkAttributes : MarkBlock
	{
		private Rect _rect;
		private TypeOfMarks _markType;
		private Color _color1;
		private Color _color2;
		private bool _transparent;
		private bool _highlighting;
		private int _lineSize;
		private MarkLogFont _font;
		private DateTime _time;
		private bool _visible;

		public MarkAttributes()
		{
			_markType = TypeOfMarks.TextStamp;
			_rect = new Rect(0, 0, 0, 0);
			_color1 = Colors.Black;
			_color2 = Colors.White;
			_highlighting = false;
			_transparent = false;
			_lineSize = 1;
			_font = new MarkLogFont(string.Empty, 0);
			// Set to the creation time in UTC; only ReadBlock replaces it, since Time has no
			// setter.
			_time = DateTime.UtcNow;
			_visible = true;
		}

		/// <summary>
		/// 0x68 is 104 bytes of fixed fields. The 48 bytes before the font are the type, four
		/// edges, two 4-byte colours, three ints and two reserved ints. The 56 bytes after it are a
		/// reserved int, the time, visibility, another int and five longs.
		/// </summary>
		public static int SizeOf
		{
			get { return 0x68 + MarkLogFont.SizeOf; }
		}

		public TypeOfMarks TypeOfMark
		{
			get { return _markType; }
			set { _markType = value; }
		}
		public Rect Bounds
		{
			get { return _rect; }
			set { _rect = value; }
		}
		public Color Color1
		{
			get { return _color1; }
			set { _color1 = value; }
		}
		public Color Color2
		{
			get { return _color2; }
			set { _color2 = value; }
		}
		public bool Highlighting
		{
			get { return _highlighting; }
			set { _highlighting = value; }
		}
		public bool Transparent
		{
			get { return _transparent; }
		}
		public int LineSize
		{
			get { return _lineSize; }
			set { _lineSize = value; }
		}
		public MarkLogFont Font
		{
			get { return _font; }
		}
		public DateTime Time
		{
			get { return _time; }
		}
		public bool Visible
		{
			get { return _visible; }
			set { _visible = value; }
		}

		protected override TypeOfMarkBlock MarkBlockType
		{
			get { return TypeOfMarkBlock.MarkAttribute; }
		}

		protected override void ReadBlock(BinaryReader reader)
		{
			_markType = (TypeOfMarks)reader.ReadInt32();
			_rect.X = reader.ReadInt32();
			_rect.Y = reader.ReadInt32();
			// The record stores right and bottom edges, which are turned into sizes here. A
			// negative size means the edges were stored reversed, so X or Y moves to the smaller
			// edge: left 100 and right 40 give X 40 and width 60.
			double width = reader.ReadInt32() - Bounds.X;
			double height = reader.ReadInt32() - Bounds.Y;
			if (width < 0)
			{
				width = -width;
				_rect.X -= width;
			}
			if (height < 0)
			{
				height = -height;
				_rect.Y -= height;
			}
			_rect.Width = width;
			_rect.Height = height;
			// Each colour is stored as B, G, R, A bytes.
			byte b = reader.ReadByte();
			byte g = reader.ReadByte();
			byte r = reader.ReadByte();
			byte a = reader.ReadByte();
			_color1 = Color.FromArgb(a, r, g, b);
			b = reader.ReadByte();
			g = reader.ReadByte();
			r = reader.ReadByte();
			a = reader.ReadByte();
			_color2 = Color.FromArgb(a, r, g, b);
			_highlighting = reader.ReadInt32() != 0;
			_transparent = reader.ReadInt32() != 0;
			_lineSize = reader.ReadInt32();
			// Reserved fields are read and dropped so that the next read starts at the following
			// field.
			reader.ReadInt32();
			reader.ReadInt32();
			_font = new MarkLogFont(reader);
			reader.ReadInt32();
			// The time is a 32-bit count of seconds since the Unix epoch.
			_time = new DateTime(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks + reader.ReadInt32() * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
			_visible = reader.ReadInt32() != 0;
			reader.ReadInt32();
			reader.ReadInt64();
			reader.ReadInt64();
			reader.ReadInt64();
			reader.ReadInt64();
			reader.ReadInt64();
		}

		protected override void WriteBlock(BinaryWriter writer)
		{
			writer.Write((Int32)TypeOfMark);
			writer.Write((Int32)Bounds.Left);
			writer.Write((Int32)Bounds.Top);
			writer.Write((Int32)Bounds.Right);
			writer.Write((Int32)Bounds.Bottom);
			writer.Write(Color1.B);
			writer.Write(Color1.G);
			writer.Write(Color1.R);
			writer.Write((Byte)((Color1.A == 0) ? 1 : Color1.A));
			writer.Write(Color2.B);
			writer.Write(Color2.G);
			writer.Write(Color2.R);
			writer.Write((Byte)((Color2.A == 0) ? 1 : Color2.A));
			writer.Write((Highlighting == false) ? 0 : 1);
			writer.Write((Transparent == false) ? 0 : 1);
			writer.Write(LineSize);
			writer.Write(0);
			writer.Write(0);
			Font.Write(writer);
			writer.Write(0);
			// Converts back to whole seconds since the Unix epoch, dropping any fraction, and
			// stores the result as a 32-bit int.
			writer.Write((int)((Time.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / TimeSpan.TicksPerSecond));
			writer.Write((Visible == false) ? 0 : 1);
			writer.Write(0);
			writer.Write((long)0);
			writer.Write((long)0);
			writer.Write((long)0);
			writer.Write((long)0);
			writer.Write((long)0);
		}
	}
}
