/*
 * Defines the game's data types: XML-loaded island and port templates, binary island masks,
 * upgrade price tables, global settings, and a bitmap font that lays out text.
 * IslandTemplates.LoadFromXMLFile turns an XML file into IslandTemplate objects, and
 * IslandTemplate.CreateIsland builds a runtime Island with one Port per port template. AtgFont's
 * constructor reads a big-endian glyph file and loads its textures, and it must finish before
 * WriteText is called. WriteText then breaks a WriteOpt's text into lines, places them in a box,
 * and hands each glyph quad to caller-supplied callbacks. Settings carries default values in field
 * initializers, and its XmlElement attributes rename the upgrade tables for XmlSerializer.
 */
namespace At
{
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Content;
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework.Audio;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml.Serialization;

	/// <summary>
	/// RGBA bytes used for icon tinting; the constructor makes every channel 255, so a color that
	/// is never filled in stays opaque white.
	/// </summary>
	public class IconColor
	{
		public byte R, G, B, A;

		public Color ToColor()
		{
			return new Color(R, G, B, A);
		}

		public IconColor()
		{
			A = B = G = R = 255;
		}
	}

	/// <summary>
	/// The empty constructor is what XmlSerializer uses to create instances; the two-argument one
	/// is for code.
	/// </summary>
	[Serializable]
	public class ResourceState
	{
		public string Name;
		public float Amount;

		public ResourceState()
		{

		}

		public ResourceState(string name, float amount)
		{
			Name = name;
			Amount = amount;
		}

	}

	[Serializable]
	public class Resource
	{

		public string Name;
		public float Amount;
		public float Time;

		public Resource()
		{

		}

	}

	/// <summary>
	/// The X and Y fields are copied to the created Port by CreateIsland. With XmlElement,
	/// InitialResources is read from repeated InitialResource elements with no wrapping list
	/// element.
	/// </summary>
	public class PortTemplate
	{
		public int X, Y;
		public string Icon;
		public string Name;
		[XmlElement("InitialResource")]
		public List<ResourceState> InitialResources;
		/// <summary>
		/// Created in the constructor, so a port with no Color element keeps opaque white.
		/// </summary>
		public IconColor Color;

		public PortTemplate()
		{
			Color = new IconColor();
		}

	}

	/// <summary>
	/// Data holds one character per tile in row-major order, Width characters per row, and '0'
	/// marks an unused tile.
	/// </summary>
	[Serializable]
	public class IslandMask
	{
		public int Width, Height;
		public string Data;

		/// <summary>
		/// Field order must match ReadFrom exactly; BinaryWriter writes the string with a length
		/// prefix, which ReadString consumes.
		/// </summary>
		public void WriteTo(BinaryWriter w)
		{
			w.Write(Width);
			w.Write(Height);
			w.Write(Data);
		}

		public void ReadFrom(BinaryReader r)
		{
			Width = r.ReadInt32();
			Height = r.ReadInt32();
			Data = r.ReadString();
		}

		/// <summary>
		/// Counts the characters that remain after removing every '0'; for example Data "0120"
		/// gives 2. Data must not be null.
		/// </summary>
		public int NumberOfUsedTiles
		{
			get { return Data.Replace("0", "").Length; }
		}

		/// <summary>
		/// Index is y * Width + x, so with Width 4 the tile (1, 2) reads Data[9]. x must stay
		/// within 0..Width-1, otherwise the lookup reads a cell of another row or throws.
		/// </summary>
		public bool IsUsed(int x, int y)
		{
			return Data[y * Width + x] != '0';
		}

	}

	public class IslandCityTemplate
	{
		public float X, Y;
		public string Icon;
		public IconColor Color;

		public IslandCityTemplate()
		{
			Color = new IconColor();
		}

	}

	public class IslandTemplate
	{
		[XmlAttribute("Name")]
		public string Name;
		public string Icon;
		public IslandMask Mask;
		[XmlElement("City")]
		public List<IslandCityTemplate> Cities;
		[XmlElement("Port")]
		public List<PortTemplate> Ports;

		/// <summary>
		/// Copies name, icon and position, and links each new Port back to the island. Mask is
		/// assigned by reference, so every island made from this template shares one IslandMask
		/// object. Ports must be non-null because it is iterated directly.
		/// </summary>
		public Island CreateIsland(AtGame game, int x, int y)
		{
			Island isle = new Island();
			isle.X = x;
			isle.Y = y;
			isle.Name = Name;
			isle.Ports = new List<Port>();
			isle.Mask = Mask;
			isle.Icon = Icon;

			foreach (PortTemplate pt in Ports)
			{
				Port p = new Port();
				p.Island = isle;
				p.Name = pt.Name;
				// Removes every occurrence of "Puerte " from the name; for example "Puerte Alto"
				// becomes "Alto", and a name without it is kept unchanged.
				p.MapName = p.Name.Replace("Puerte ", "");
				p.Icon = pt.Icon;
				p.X = pt.X;
				p.Y = pt.Y;
				isle.Ports.Add(p);
			}

			return isle;
		}

	}

	/// <summary>
	/// The root element must be named Islands, and each Island child becomes one entry in islands.
	/// </summary>
	[XmlRoot("Islands")]
	public class IslandTemplates
	{
		[XmlElement("Island")]
		public List<IslandTemplate> islands;

		/// <summary>
		/// Opens the file read-only and disposes the stream after deserializing. A missing file
		/// throws from FileStream, and the `as` cast returns null if the result is not an
		/// IslandTemplates.
		/// </summary>
		public static IslandTemplates LoadFromXMLFile(string path)
		{
			XmlSerializer xs = Helpers.CreateXmlSerializer(typeof(IslandTemplates));
			IslandTemplates island_templates;
			using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
			{
				island_templates = xs.Deserialize(stream) as IslandTemplates;
			}
			return island_templates;
		}

	}

	/// <summary>
	/// Bitmap font backed by a binary .abc glyph file, a glyph texture, and two button textures
	/// used as inline icons.
	/// </summary>
	public class AtgFont
	{

		public float LineSpacing;
		public float FontHeight;
		public float TopPadding;
		public float BottomPadding;
		public uint MaxGlyph;
		public uint NumGlyphs;
		/// <summary>
		/// Maps a character code to an index in Glyphs and has MaxGlyph + 1 entries.
		/// </summary>
		private char[] TransTable;
		private Glyph[] Glyphs;
		/// <summary>
		/// 64 icon glyphs for the private-use codes 0xF000 to 0xF03F, cut from the button texture.
		/// </summary>
		private Glyph[] SpecialGlyphs;
		public Texture2D Texture;
		public Texture2D TextureSpecialChars;
		public Texture2D TextureSpecialCharsPressed;
		public short FontGraphicsBottom;
		public short FontGraphicsTop;
		public short FontGraphicsTop2;
		public short SpecialCharGrow;
		public float DisplayLineSpacing;

		delegate uint DgReadDword();

		delegate float DgReadFloat();

		delegate ushort DgReadWord();

		delegate char DgReadWChar();

		delegate short DgReadShort();

		delegate void DgGetData();

		/// <summary>
		/// Icon codes index SpecialGlyphs directly; for example 0xF009 gives SpecialGlyphs[9]. Any
		/// other code above MaxGlyph falls back to Glyphs[0], and a code equal to MaxGlyph is still
		/// inside TransTable.
		/// </summary>
		private Glyph GetGlyph(char c)
		{
			if (c >= 0xF000 && c < 0xF040)
			{
				return this.SpecialGlyphs[c - 0xF000];
			}
			return this.Glyphs[c > this.MaxGlyph ? 0 : this.TransTable[c]];
		}

		/// <summary>
		/// Reads the header, the translation table and the glyph records in a fixed order that must
		/// match the file layout. The glyph texture has to load before the records, because their
		/// pixel coordinates are divided by its size.
		/// </summary>
		public AtgFont(AtGame game, string name, short btm, short top, short top2, short special_char_grow)
		{
			this.FontGraphicsBottom = btm;
			this.FontGraphicsTop = top;
			this.FontGraphicsTop2 = top2;
			this.SpecialCharGrow = special_char_grow;
			using FileStream fs = new FileStream("Content/Font/" + name + ".abc", FileMode.Open, FileAccess.Read);
			// Shared scratch buffer for all the read helpers. Read2 and Read4 reverse byte order
			// so BitConverter, on a little-endian machine, decodes big-endian file values; for
			// example the bytes 00 00 00 05 become 5.
			byte[] tmp = new byte[4];
			DgGetData Read2 = delegate
			{
				fs.Read(tmp, 0, 2);
				byte x = tmp[0];
				tmp[0] = tmp[1];
				tmp[1] = x;
			}

			;
			DgGetData Read4 = delegate
			{
				fs.Read(tmp, 0, 4);
				byte x = tmp[0];
				tmp[0] = tmp[3];
				tmp[3] = x;
				x = tmp[2];
				tmp[2] = tmp[1];
				tmp[1] = x;
			}

			;
			DgReadDword ReadDword = delegate
			{
				Read4();
				return BitConverter.ToUInt32(tmp, 0);
			}

			;
			DgReadFloat ReadFloat = delegate
			{
				Read4();
				return BitConverter.ToSingle(tmp, 0);
			}

			;
			DgReadWord ReadWord = delegate
			{
				Read2();
				return BitConverter.ToUInt16(tmp, 0);
			}

			;
			DgReadWChar ReadWChar = delegate
			{
				Read2();
				return BitConverter.ToChar(tmp, 0);
			}

			;
			DgReadShort ReadShort = delegate
			{
				Read2();
				return BitConverter.ToInt16(tmp, 0);
			}

			;
			// Only version 5 is accepted; any other value stops loading before the rest of the
			// file is read.
			uint version = ReadDword();
			if (version != 5u)
			{
				throw new InvalidOperationException("bad font version");
			}
			this.FontHeight = ReadFloat();
			this.TopPadding = ReadFloat();
			this.BottomPadding = ReadFloat();
			this.LineSpacing = ReadFloat();
			this.MaxGlyph = ReadWord();
			// The table is sized MaxGlyph + 1 and the loop is inclusive, so codes 0 through
			// MaxGlyph all have an entry.
			this.TransTable = new char[this.MaxGlyph + 1];
			for (int i = 0; i <= this.MaxGlyph; i++)
			{
				this.TransTable[i] = ReadWChar();
			}
			this.Texture = game.Content.Load<Texture2D>("Font/" + name);
			this.NumGlyphs = ReadDword();
			
			this.Glyphs = new Glyph[this.NumGlyphs];
			// Turns pixel coordinates into 0..1 texture coordinates; for example x = 128 on a
			// 512-wide texture gives u = 0.25.
			float su = 1f / (float)this.Texture.Width;
			float sv = 1f / (float)this.Texture.Height;
			for (uint j = 0; j < this.NumGlyphs; j++)
			{
				this.Glyphs[j] = new Glyph();
				this.Glyphs[j].Special = false;
				this.Glyphs[j].u0 = (float)ReadWord() * su;
				this.Glyphs[j].v0 = (float)ReadWord() * sv;
				this.Glyphs[j].u1 = (float)ReadWord() * su;
				this.Glyphs[j].v1 = (float)ReadWord() * sv;
				this.Glyphs[j].Offset = ReadShort();
				this.Glyphs[j].Width = ReadShort();
				this.Glyphs[j].Advance = ReadShort();
				this.Glyphs[j].Mask = ReadWord();
			}
			this.TextureSpecialChars = game.Content.Load<Texture2D>("Menu/buttons_pc");
			this.TextureSpecialCharsPressed = game.Content.Load<Texture2D>("Menu/buttons_pressed_pc");
			su = 1f / (float)this.TextureSpecialChars.Width;
			sv = 1f / (float)this.TextureSpecialChars.Height;
			// The icon size in pixels is the distance from FontGraphicsTop to FontGraphicsBottom,
			// grown on both sides; for example bottom 40, top 10 and grow 3 give 36. It is used as
			// both Width and Advance, so icons are square.
			short ch_height = (short)(this.FontGraphicsBottom - this.FontGraphicsTop + 2 * SpecialCharGrow);
			// Used by WriteText as the step between lines instead of LineSpacing or the per-line
			// Height.
			this.DisplayLineSpacing = LineSpacing - FontGraphicsTop2;
			this.SpecialGlyphs = new Glyph[64];
			for (int k = 0; k < 64; k++)
			{
				this.SpecialGlyphs[k] = new Glyph();
				this.SpecialGlyphs[k].Special = true;
				this.SpecialGlyphs[k].Offset = 0;
				this.SpecialGlyphs[k].Advance = ch_height;
				this.SpecialGlyphs[k].Mask = 0;
				this.SpecialGlyphs[k].Width = ch_height;
				// Icons are 64-pixel cells in an 8-column grid; for example k = 10 gives column 2,
				// row 1, so u0 = 128 * su and v0 = 64 * sv.
				int col = k % 8;
				int row = k / 8;
				SpecialGlyphs[k].u0 = (float)(col * 64) * su;
				SpecialGlyphs[k].v0 = (float)(row * 64) * sv;
				SpecialGlyphs[k].u1 = (float)(col * 64 + 64) * su;
				SpecialGlyphs[k].v1 = (float)(row * 64 + 64) * sv;
			}
		}

		public Vector2 MeasureString(string str)
		{
			return new Vector2(0f, 0f);
		}

		/// <summary>
		/// Defaults to a 1920x1080 box with unscaled text centered on both axes.
		/// </summary>
		public class WriteOpt
		{
			/// <summary>
			/// Vertical flags are checked as Bottom, then Center, otherwise top. Horizontal flags
			/// are checked as Right, Center, Fill, otherwise left. When several flags are set, the
			/// first match in that order wins, and VAlignTop acts the same as setting no vertical
			/// flag.
			/// </summary>
			[Flags]
			public enum Flag
			{
				WrapText = 1,
				HAlignFill = 2,
				VAlignBottom = 4,
				VAlignCenter = 8,
				VAlignTop = 16,
				HAlignRight = 32,
				HAlignCenter = 64,
				HAlignLeft = 128
			}

			public float ScaleX;

			public float ScaleY;

			public Flag Flags;

			public float Left;

			public float Top;

			public float Right;

			public float Bottom;

			public string Text;

			public WriteOpt()
			{
				this.ScaleX = this.ScaleY = 1f;
				this.Flags = Flag.VAlignCenter | Flag.HAlignCenter;
				this.Text = "...";
				this.Left = this.Top = 0f;
				this.Right = 1920f;
				this.Bottom = 1080f;
			}

		}

		/// <summary>
		/// u and v are normalized texture coordinates. Offset is added to the pen before drawing,
		/// Advance after drawing, and Width is the drawn quad's width, all in unscaled pixels.
		/// Special selects the button texture and its vertical placement.
		/// </summary>
		public class Glyph
		{
			public float u0;

			public float u1;

			public float v0;

			public float v1;

			public short Offset;

			public short Width;

			public short Advance;

			public ushort Mask;

			public bool Special;

		}

		/// <summary>
		/// Width is stored already scaled by ScaleX. ExtraSpace is the additional gap added at each
		/// space when the text is justified.
		/// </summary>
		private class TextLine
		{
			public float X;

			public float Y;

			public float Width;

			public float Height;

			public float ExtraSpace;

			public uint NumSpaces;

			public List<char> Text;
		}

		private bool TextWrapIsWs(char ch)
		{	
			return Char.IsWhiteSpace(ch);
		}

		/// <summary>
		/// Receives the screen rectangle as x0, x1, y0, y1 followed by the matching texture
		/// coordinates.
		/// </summary>
		public delegate void EmitSprite(Texture2D tex, float x0, float x1, float y0, float y1, float u0, float u1, float v0, float v1);

		public delegate void EmitSpecialSprite(Texture2D tex, char code, float x0, float x1, float y0, float y1, float u0, float u1, float v0, float v1);

		/// <summary>
		/// Works in two passes: it first splits the text into TextLine entries and positions each
		/// line in the box, then walks the lines and emits one sprite per glyph. Null or empty text
		/// emits nothing.
		/// </summary>
		public void WriteText(WriteOpt opt, EmitSprite out_sprite, EmitSpecialSprite out_special_sprite)
		{
			WriteOpt.Flag flags = opt.Flags;
			// Moves the whole box up by FontGraphicsTop2 at the current vertical scale, and then
			// by the unscaled TopPadding.
			float tp = -opt.ScaleY * this.FontGraphicsTop2;
			float left = opt.Left;
			float right = opt.Right;
			float top = opt.Top + tp;
			float bottom = opt.Bottom + tp;
			string str = opt.Text;
			if (string.IsNullOrEmpty(str))
			{
				return;
			}
			top -= this.TopPadding;
			bottom -= this.TopPadding;
			float w = right - left;
			float h = bottom - top;
			Glyph sp = this.GetGlyph(' ');
			// The pen advance of one space at the horizontal scale, used both for the gaps between
			// words and for the justification limit.
			float sp_adv = (float)(sp.Offset + sp.Advance) * opt.ScaleX;
			List<TextLine> lines = new List<TextLine>();
			// In wrap mode the text is split into words at any whitespace, including newlines, and
			// each run of whitespace becomes a single space.
			if ((flags & WriteOpt.Flag.WrapText) != 0)
			{
				TextLine line = new TextLine();
				lines.Add(line);
				line.Height = this.FontHeight;
				line.Width = 0f;
				line.NumSpaces = 0u;
				line.ExtraSpace = 0f;
				line.Text = new List<char>();
				int si = 0;
				while (si < str.Length)
				{
					while (si < str.Length && this.TextWrapIsWs(str[si]))
					{
						si++;
					}
					if (si >= str.Length)
					{
						break;
					}
					int wstart = si;
					while (si < str.Length && !this.TextWrapIsWs(str[si]))
					{
						si++;
					}
					int wlen = si - wstart;
					float ww = 0f;
					for (int i = 0; i < wlen; i++)
					{
						Glyph g = this.GetGlyph(str[i + wstart]);
						ww += (float)(g.Offset + g.Advance);
					}
					ww *= opt.ScaleX;
					// A new line starts only if the current line already has content, so a word
					// wider than the box sits alone on its line and overflows. For example, with w
					// = 100, a line width of 70, a space of 5 and a word of 30, the total is 105,
					// which exceeds 100, so a new line starts.
					if (line.Width > 0f && line.Width + sp_adv + ww > w)
					{
						line = new TextLine();
						lines.Add(line);
						line.Height = this.FontHeight * opt.ScaleY;
						line.Width = 0f;
						line.NumSpaces = 0u;
						line.ExtraSpace = 0f;
						line.Text = new List<char>();
					}
					if (line.Width > 0f)
					{
						line.Width += sp_adv;
						line.Text.Add(' ');
						line.NumSpaces += 1u;
					}
					line.Width += ww;
					for (int j = 0; j < wlen; j++)
					{
						line.Text.Add(str[wstart + j]);
					}
				}
			}
			else
			{
				// Without wrapping no spaces are counted, so justification is switched off. A
				// newline closes the current line, a carriage return is dropped, and widths add up
				// unscaled until the line closes.
				flags &= ~WriteOpt.Flag.HAlignFill;
				TextLine line = new TextLine();
				lines.Add(line);
				line.Height = this.FontHeight;
				line.Width = 0f;
				line.Text = new List<char>();
				line.NumSpaces = 0u;
				line.ExtraSpace = 0f;
				int i = 0;
				while (i < str.Length)
				{
					char c = str[i++];
					switch (c)
					{
						case '\n':
							{
								line.Width *= opt.ScaleX;
								line.Height *= opt.ScaleY;
								line = new TextLine();
								line.Text = new List<char>();
								lines.Add(line);
								line.Height = this.FontHeight;
								line.Width = 0f;
								line.NumSpaces = 0u;
								line.ExtraSpace = 0f;
								break;
							}
						case '\r':
							{
								break;
							}
						default:
							{
								Glyph g = this.GetGlyph(c);
								line.Width += (float)(g.Offset + g.Advance);
								line.Text.Add(c);
								break;
							}
					}
				}
				line.Width *= opt.ScaleX;
				line.Height *= opt.ScaleY;
			}
			// The block height comes from DisplayLineSpacing times the line count; for example 3
			// lines at 30 with scale 1 give 90.
			float total_height = this.DisplayLineSpacing * lines.Count * opt.ScaleY;
			float ly;
			if ((flags & WriteOpt.Flag.VAlignBottom) != 0)
			{
				ly = bottom - total_height;
			}
			else if ((flags & WriteOpt.Flag.VAlignCenter) != 0)
			{
				ly = top + (h - total_height) / 2f;
			}
			else
			{
				ly = top;
			}
			for (int j = 0; j < lines.Count; j++)
			{
				TextLine line = lines[j];
				line.Y = ly;
				ly += this.DisplayLineSpacing * opt.ScaleY;
				if ((flags & WriteOpt.Flag.HAlignRight) != 0)
				{
					line.X = right - line.Width;
				}
				else if ((flags & WriteOpt.Flag.HAlignCenter) != 0)
				{
					line.X = left + (w - line.Width) / 2f;
				}
				else if ((flags & WriteOpt.Flag.HAlignFill) != 0)
				{
					line.X = left;
					// Spreads the leftover width over the spaces; for example w = 200, a width of
					// 170 and 3 spaces give 10 each. A line with no spaces gets an infinite or NaN
					// value here, but that value is only ever added at a space, so no glyph moves.
					line.ExtraSpace = (w - line.Width) / line.NumSpaces;
					// The last line stays ragged when justifying it would add more than three
					// space widths per gap.
					if (j == lines.Count - 1 && line.ExtraSpace > sp_adv * 3f)
					{
						line.ExtraSpace = 0f;
					}
				}
				else
				{
					line.X = left;
				}
			}
			for (int j = 0; j < lines.Count; j++)
			{
				TextLine line = lines[j];
				float lx = line.X;
				float cy = line.Y;
				for (int i = 0; i < line.Text.Count; i++)
				{
					char c = line.Text[i];
					switch (c)
					{
						case '\n':
						case '\r':
							break;
						default:
							{
								Glyph g = this.GetGlyph(c);
								float adv = (float)g.Advance * opt.ScaleX;
								float offset = (float)g.Offset * opt.ScaleX;
								float wd = (float)g.Width * opt.ScaleX;
								float hh = this.FontHeight * opt.ScaleY;
								// Only real space characters receive ExtraSpace; in wrap mode
								// these are exactly the single spaces inserted between words.
								if (c == ' ')
								{
									adv += line.ExtraSpace;
								}
								lx += offset;
								if (g.Special)
								{
									// Icons span from FontGraphicsTop minus the grow to
									// FontGraphicsBottom plus the grow, measured from the line's y
									// and scaled, instead of the full font height.
									float special_bottom = (FontGraphicsBottom + SpecialCharGrow) * opt.ScaleY;
									float special_top = (FontGraphicsTop - SpecialCharGrow) * opt.ScaleY;
									out_special_sprite(TextureSpecialChars, c, lx, lx + wd, cy + special_top, cy + special_bottom, g.u0, g.u1, g.v0, g.v1);
									
								}
								else
								{
									// Ordinary glyphs are drawn as quads the full FontHeight tall,
									// starting at the line's top.
									out_sprite(Texture, lx, lx + wd, cy, cy + hh, g.u0, g.u1, g.v0, g.v1);
								}
								lx += adv;
								break;
							}
					}
				}
			}
		}

	}

	/// <summary>
	/// Holds ten per-level values, and Settings maps it from the SpeedUpgrades XML element. By
	/// default levels 8 to 10 hold -1.
	/// </summary>
	public class SpeedUpgrades
	{
		public int Level1;
		public int Level2;
		public int Level3;
		public int Level4;
		public int Level5;
		public int Level6;
		public int Level7;
		public int Level8;
		public int Level9;
		public int Level10;

		public SpeedUpgrades()
		{
			Level1 = 1;
			Level2 = 2;
			Level3 = 5;
			Level4 = 10;
			Level5 = 15;
			Level6 = 20;
			Level7 = 30;
			Level8 = -1;
			Level9 = -1;
			Level10 = -1;
		}

	}

	/// <summary>
	/// Has the same layout as SpeedUpgrades. By default only levels 1 to 6 hold positive values and
	/// the rest hold -1.
	/// </summary>
	public class AttackUpgrades
	{
		public int Level1;
		public int Level2;
		public int Level3;
		public int Level4;
		public int Level5;
		public int Level6;
		public int Level7;
		public int Level8;
		public int Level9;
		public int Level10;

		public AttackUpgrades()
		{
			Level1 = 5;
			Level2 = 10;
			Level3 = 15;
			Level4 = 20;
			Level5 = 30;
			Level6 = 50;
			Level7 = -1;
			Level8 = -1;
			Level9 = -1;
			Level10 = -1;
		}

	}

	/// <summary>
	/// Has the same layout as SpeedUpgrades. By default all ten levels hold positive, rising
	/// values.
	/// </summary>
	public class CargoUpgrades
	{
		public int Level1;
		public int Level2;
		public int Level3;
		public int Level4;
		public int Level5;
		public int Level6;
		public int Level7;
		public int Level8;
		public int Level9;
		public int Level10;

		public CargoUpgrades()
		{
			Level1 = 1;
			Level2 = 2;
			Level3 = 5;
			Level4 = 10;
			Level5 = 15;
			Level6 = 20;
			Level7 = 30;
			Level8 = 40;
			Level9 = 50;
			Level10 = 70;
		}

	}

	/// <summary>
	/// The field initializers are the values used whenever an element is absent from the XML. The
	/// three XmlElement attributes let the XML use the upgrade class names as element names for the
	/// price fields.
	/// </summary>
	public class Settings
	{
		public bool ShowDebug;
		public bool DebugBoughtGame;
		public bool FinalMonsterOneAttackWeaker;
		public int PlayerCargo = 5;
		public int PlayerSpeed = 3;
		public int PlayerMoney = 100;
		public int PlayerAttack0 = 1;
		public int PlayerAttack1 = 1;
		public int PlayerAttack2 = 1;
		public int GoodsMinPrice = 1;
		public int GoodsMaxPrice = 50;
		public int GoodsMaxCount = 40;
		public int ScreenWidth = 1280;
		public int ScreenHeight = 720;
		public bool ScreenWindowed = true;
		public int PriceRange = 20;
		public int MaxPrice = 9;
		public int IndependentResourceCenterShift = 6;
		[XmlElement("SpeedUpgrades")]
		public SpeedUpgrades SpeedUpgradePrices = new SpeedUpgrades();
		public List<int> SpeedUpgradePricesTable = new List<int>();
		[XmlElement("AttackUpgrades")]
		public AttackUpgrades AttackUpgradePrices = new AttackUpgrades();
		public List<int> AttackUpgradePricesTable = new List<int>();
		[XmlElement("CargoUpgrades")]
		public CargoUpgrades CargoUpgradePrices = new CargoUpgrades();
		public List<int> CargoUpgradePricesTable = new List<int>();
		public string Language = "Eng";
		public int PickupMoneyMin = 5;
		public int PickupMoneyMax = 20;
		public int PickupCargoMin = 3;
		public int PickupCargoMax = 7;
		public int QuestMonsterRewardBase = 10;
		public int QuestMonsterRewardPerLevel = 5;
		public int QuestMonstersLevelBiasMin;
		public int QuestMonstersLevelBiasMax;
		public int StrongMonstersLevelBiasMax;
		public int WeakMonstersLevelBiasMax;
		public int QuestExplorationRewardPerLevel = 10;
		public int QuestExplorationLevelPerDistance = 7;
		public int QuestExplorationTurnsToAccept = 20;
		public float QuestExplorationTurnsToAcceptDecreasePerLevel = 2f;
		public int QuestExplorationTurnsToFinish = 15;
		public float QuestExplorationTurnsToFinishDecreasePerLevel = 1f;
		public float PlayerWinRewardPerLevel = 7f;
		public float HumanPlayerWinRewardPerLevel = 3f;
		public int BaseArtefactPrice = 20;
		public int ArtefactPriceIncrement = 20;
		public float FogFadeTime = 0.8f;
		public float FogSpeedBase = 10f;
		public float FogSpeedMul = 6f;
		public float FogPhaseX = 0.5f;
		public float FogAmplitudeX = 0.05f;
		public float FogPhaseY = 0.2f;
		public float FogAmplitudeY = 0.05f;
		public int FogDensity = 10;
		public int PickupDensity = 30;
		public int MonsterDensity = 30;
		public int QuestDensity = 40;
		public int PickupSpawnPause = 2;
		public int MonsterSpawnPause = 1;
		public int QuestSpawnPause = 2;
		public float StrongMonstersCoef = 0.3f;
		public int FinalMonsterAttackCount = 2;
		public int FinalMonsterAttackLevel = 8;
		public int StrongMonstersLevelBiasMin = 1;
		public int WeakMonstersLevelBiasMin = -1;
		public float DialogFadeIn = 0.3f;
		public float TileAnimationsDensity = 50f;
		public float TileAnimationsPause = 2f;
		public Color GreyTextColor = Color.Pink;
		public Color NormalTextColor = Color.Violet;
		public Color DisabledTextColor = Color.Orange;
		public Color TradeActiveTextColor = Color.Khaki;
		public Color TradeUnableTextColor = Color.DarkGoldenrod;
		public Color CardNumberColor = Color.Green;
		public Color RulerColor = Color.Brown;
		public Color AcceptedQuest = Color.Green;
		public Color AcceptedQuestGrey = Color.DarkGreen;
		public Color TutorialTextColor = Color.Red;
		/// <summary>
		/// Color arguments are in R, G, B, A order. The player colors all share alpha 100, so they
		/// draw partly transparent.
		/// </summary>
		public Color BackgroundFadeColor = new Color((byte)255, (byte)255, (byte)192, (byte)32);
		public Color HumanPlayerColor0 = new Color((byte)255, (byte)242, (byte)0, (byte)100);
		public Color HumanPlayerColor1 = new Color((byte)242, (byte)109, (byte)125, (byte)100);
		public Color HumanPlayerColor2 = new Color((byte)255, (byte)247, (byte)153, (byte)100);
		public Color HumanPlayerColor3 = new Color((byte)146, (byte)39, (byte)143, (byte)100);
		public Color ComputerPlayerColor0 = new Color((byte)238, (byte)28, (byte)36, (byte)100);
		public Color ComputerPlayerColor1 = new Color((byte)0, (byte)174, (byte)240, (byte)100);
		public Color ComputerPlayerColor2 = new Color((byte)247, (byte)148, (byte)29, (byte)100);
		public Color ComputerPlayerColor3 = new Color((byte)0, (byte)114, (byte)54, (byte)100);
		public int LooserBonusThreshold = 100;
		public float LooserBonusMultiplier = 2f;
		public int LooserBonusCargoMax = 20;
		public byte CursorMinOpacity = 128;
		public float CursorFlashingTimeAttack = 0.5f;
		public float CursorFlashingTimeOn = 0.5f;
		public float CursorFlashingTimeDecay = 0.5f;
		public float CursorFlashingTimeOff = 1.5f;

		// Easy generated small map settings
		public int GeneratedEasySmallMapWidth = 20;
		public int GeneratedEasySmallMapHeight = 20;
		public int GeneratedEasySmallMapAIMoney = 123;  // Money for 1 ai player in a game
		public int GeneratedEasySmallMapAIPlayers = 1;
		public int GeneratedEasySmallMapMonsters = 1;
		// Easy generated medium map settings
		public int GeneratedEasyMediumMapWidth = 20;
		public int GeneratedEasyMediumMapHeight = 20;
		public int GeneratedEasyMediumMapAIMoney = 123;  // Money for 1 ai player in a game
		public int GeneratedEasyMediumMapAIPlayers = 1;
		public int GeneratedEasyMediumMapMonsters = 1;
		// Easy generated large map settings
		public int GeneratedEasyLargeMapWidth = 20;
		public int GeneratedEasyLargeMapHeight = 20;
		public int GeneratedEasyLargeMapAIMoney = 123;  // Money for 1 ai player in a game
		public int GeneratedEasyLargeMapAIPlayers = 1;
		public int GeneratedEasyLargeMapMonsters = 1;

		// Medium generated small map settings
		public int GeneratedMediumSmallMapWidth = 20;
		public int GeneratedMediumSmallMapHeight = 20;
		public int GeneratedMediumSmallMapAIMoney = 123;  // Money for 1 ai player in a game
		public int GeneratedMediumSmallMapAIPlayers = 1;
		public int GeneratedMediumSmallMapMonsters = 1;
		// Medium generated medium map settings
		public int GeneratedMediumMediumMapWidth = 20;
		public int GeneratedMediumMediumMapHeight = 20;
		public int GeneratedMediumMediumMapAIMoney = 123;  // Money for 1 ai player in a game
		public int GeneratedMediumMediumMapAIPlayers = 1;
		public int GeneratedMediumMediumMapMonsters = 1;
		// Medium generated large map settings
		public int GeneratedMediumLargeMapWidth = 20;
		public int GeneratedMediumLargeMapHeight = 20;
		public int GeneratedMediumLargeMapAIMoney = 123;  // Money for 1 ai player in a game
		public int GeneratedMediumLargeMapAIPlayers = 1;
		public int GeneratedMediumLargeMapMonsters = 1;

		// Hard generated small map settings
		public int GeneratedHardSmallMapWidth = 20;
		public int GeneratedHardSmallMapHeight = 20;
		public int GeneratedHardSmallMapAIMoney = 123;  // Money for 1 ai player in a game
		public int GeneratedHardSmallMapAIPlayers = 1;
		public int GeneratedHardSmallMapMonsters = 1;
		// Hard generated medium map settings
		public int GeneratedHardMediumMapWidth = 20;
		public int GeneratedHardMediumMapHeight = 20;
		public int GeneratedHardMediumMapAIMoney = 123;  // Money for 1 ai player in a game
		public int GeneratedHardMediumMapAIPlayers = 1;
		public int GeneratedHardMediumMapMonsters = 1;
		// Hard generated large map settings
		public int GeneratedHardLargeMapWidth = 20;
		public int GeneratedHardLargeMapHeight = 20;
		public int GeneratedHardLargeMapAIMoney = 123;  // Money for 1 ai player in a game
		public int GeneratedHardLargeMapAIPlayers = 1;
		public int GeneratedHardLargeMapMonsters = 1;

	}
}
