/*
 * Describes icons as regions of a texture and loads a list of them from XML. ComputeRectangle
 * first narrows to the crop area when both crop sizes are positive. Then, when both tile counts
 * are positive, it picks one cell of an even grid laid over that area. ComputeFRectangle turns the
 * result into fractions of the full texture size.
 */
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace At
{
	public class Icon
	{
		[XmlAttribute("Name")]
		public string Name;
		public string Texture;

		[XmlIgnore]
		public Microsoft.Xna.Framework.Graphics.Texture2D TextureHandle;

		[XmlElement("TileW")]
		public int TextureTileW;
		[XmlElement("TileH")]
		public int TextureTileH;
		[XmlElement("TileX")]
		public int TextureTileX;
		[XmlElement("TileY")]
		public int TextureTileY;

		[XmlElement("CropX")]
		public int TextureCropX;
		[XmlElement("CropY")]
		public int TextureCropY;
		[XmlElement("CropW")]
		public int TextureCropW;
		[XmlElement("CropH")]
		public int TextureCropH;

		public Icon()
		{
			Name = "unnamed";
			Texture = "default_icon";
			TextureTileW = 0;
			TextureTileH = 0;
			TextureTileX = 0;
			TextureTileY = 0;
			TextureCropX = 0;
			TextureCropY = 0;
			TextureCropW = 0;
			TextureCropH = 0;
		}

		/// <summary>
		/// Divides by the full texture size passed in, not the crop, so 96,0,64,64 on a 256 by 128
		/// texture becomes 0.375, 0, 0.25, 0.5.
		/// </summary>
		public FRectangle ComputeFRectangle(int tex_w, int tex_h)
		{
			Microsoft.Xna.Framework.Rectangle r = ComputeRectangle(tex_w, tex_h);
			float xdiv = 1f / (float)tex_w;
			float ydiv = 1f / (float)tex_h;
			return new FRectangle(r.X * xdiv, r.Y * ydiv, r.Width * xdiv, r.Height * ydiv);
		}

		public Microsoft.Xna.Framework.Rectangle ComputeRectangle(int tex_w, int tex_h)
		{
			int x = 0;
			int y = 0;

			if (TextureCropW > 0 && TextureCropH > 0)
			{
				tex_w = TextureCropW;
				tex_h = TextureCropH;
				x = TextureCropX;
				y = TextureCropY;
			}

			// Cell size uses integer division of the area: crop 32,0,128,64 with TileW 2, TileH 1
			// and TileX 1 gives 64 by 64 cells, starting at 32 + 64 = 96.
			if (TextureTileW > 0 && TextureTileH > 0)
			{
				int tile_w = tex_w / TextureTileW;
				int tile_h = tex_h / TextureTileH;
				int l = x + TextureTileX * tile_w;
				int t = y + TextureTileY * tile_h;
				return new Microsoft.Xna.Framework.Rectangle(l, t, tile_w, tile_h);
			}

			return new Microsoft.Xna.Framework.Rectangle(x, y, tex_w, tex_h);
		}
	}

	[XmlRoot("Icons")]
	public class Icons
	{
		[XmlElement("Icon")]
		public List<Icon> icons;

		public static Icons LoadFromXMLFile(string path)
		{
			XmlSerializer serializer = Helpers.CreateXmlSerializer(typeof(Icons));
			XmlReaderSettings settings = new XmlReaderSettings();
			// DTDs are rejected and no resolver is set, so the file cannot pull in external
			// entities.
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.XmlResolver = null;
			using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
			using (XmlReader reader = XmlReader.Create(fs, settings))
			{
				return serializer.Deserialize(reader) as Icons;
			}
		}
	}
}
