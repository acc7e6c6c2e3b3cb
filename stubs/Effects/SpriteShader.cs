// Stand-in for the game's sprite shader (the effect behind AtGame.eff_sprites and the At.SpriteEffect
// modes): no shader compiler runs here, so no custom Effect can be built. The values the code sets are
// only kept; AtGame draws every mode with SpriteBatch alone (MinimapTile with the kept MinimapTexture).
using System.Collections.Generic;

namespace At
{
	public class SpriteShaderParameter
	{
		public object Value;

		public void SetValue(object value)
		{
			Value = value;
		}
	}

	public class SpriteShaderParameters
	{
		readonly Dictionary<string, SpriteShaderParameter> parameters = new Dictionary<string, SpriteShaderParameter>();

		public SpriteShaderParameter this[string name]
		{
			get
			{
				SpriteShaderParameter p;
				if (!parameters.TryGetValue(name, out p))
					parameters[name] = p = new SpriteShaderParameter();
				return p;
			}
		}
	}

	public class SpriteShader
	{
		public readonly SpriteShaderParameters Parameters = new SpriteShaderParameters();
	}
}
