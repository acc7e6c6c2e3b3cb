/*
 * Runs the game on the XNA framework's Game class. The constructor reads Content/Settings.xml and
 * sizes the back buffer from it. LoadContent then loads texts, icons, screens, fonts, card and
 * monster definitions, templates, audio and player settings, registers the control modes and
 * enters "MainMenu". Each frame, Update records the time and mouse state and hands control to the
 * current mode, and Draw lets that mode draw. All layout works in a virtual screen 1080 units
 * high: sprite_transform scales it to real pixels, and MouseScale maps the mouse back. Buttons
 * work across frames: DrawButtonToRect records each button's rectangle while drawing, and
 * ButtonClicked checks the next Update's release against it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace At
{
	public class AtGame : Game
	{
		/// <summary>
		/// Set by the constructor to the game being built, for code that holds no reference to it.
		/// </summary>
		public static AtGame Instance;

		/// <summary>
		/// Every layout coordinate is in a screen this many units high; the width follows the back
		/// buffer's aspect ratio (GetVirtualScreenSize).
		/// </summary>
		public const float VirtualScreenHeight = 1080f;

		GraphicsDeviceManager graphics;
		public SpriteBatch spriteBatch;
		/// <summary>
		/// SpriteDraw reads its MinimapTextureRect and MinimapTexture parameters when drawing a
		/// MinimapTile sprite.
		/// </summary>
		public SpriteShader eff_sprites = new SpriteShader();
		public Texts texts;
		public AtgFont game_font, menu_font, ruler_font, debug_font;
		public Dictionary<string, CardDef> CardDefinitionsByName = new Dictionary<string, CardDef>();
		public List<MonsterDef> MonsterDefinitions;
		public IslandTemplates island_templates;
		public MapTemplates map_templates;
		public AudioEngine audio_engine;
		public WaveBank wave_bank;
		public SoundBank sound_bank;
		public PlayerSettings CurrentSettings;
		public ATGamepadPcKeyboard gamepad = new ATGamepadPcKeyboard();
		/// <summary>
		/// Null when no network session exists; IsHost is then true and IsLocalPlayer falls back to
		/// Match.IsHumanPlayer.
		/// </summary>
		public NetworkSession ns;
		/// <summary>
		/// May be null outside a match; CreateMonster then uses a fresh Random.
		/// </summary>
		public Match match;
		/// <summary>
		/// Total game time in seconds, set at the start of each Update; drives dialog fades and the
		/// blinking of special characters.
		/// </summary>
		public double RealTime;
		/// <summary>
		/// X and Y are the left and right edges, Z and W the top and bottom, as ClipRectangle reads
		/// them.
		/// </summary>
		public Vector4 ClipWindow;
		public bool SpecialCharsAnimationEnabled = true;

		Dictionary<string, Icon> icons = new Dictionary<string, Icon>();
		Dictionary<string, Screen> screens = new Dictionary<string, Screen>();
		Dictionary<string, ControlMode> control_modes = new Dictionary<string, ControlMode>();
		ControlMode cur_mode;
		/// <summary>
		/// Kept so SwitchControlMode, which receives no GameTime, can pass one to Leave and Enter.
		/// </summary>
		GameTime last_game_time = new GameTime();
		Texture2D tex_white;
		/// <summary>
		/// Only read by SpriteBegin, so a change takes effect at the next Begin of the batch.
		/// </summary>
		Matrix sprite_transform = Matrix.Identity;
		/// <summary>
		/// Lets SpriteBegin and SpriteEnd be called repeatedly without nesting or unbalancing the
		/// batch.
		/// </summary>
		bool sprite_begun;

		MouseState mouse, old_mouse;
		bool mouse_clicked_l;
		/// <summary>
		/// Button rectangles recorded during the last Draw, keyed by button id.
		/// </summary>
		Dictionary<string, FRectangle> buttons_drawn = new Dictionary<string, FRectangle>();
		/// <summary>
		/// Ids already reported by ButtonClicked in this frame; cleared by UpdateInput.
		/// </summary>
		HashSet<string> buttons_clicked = new HashSet<string>();

		/// <summary>
		/// Decides whether a screen element that has a Condition is drawn.
		/// </summary>
		public delegate bool EnableRegion(BaseRegion r);

		public AtGame()
		{
			Instance = this;
			// Relative paths such as "Content/Settings.xml" are resolved from the program's own
			// directory.
			Directory.SetCurrentDirectory(AppContext.BaseDirectory);
			// Settings must be loaded before the graphics manager, because the back buffer size
			// and full-screen mode come from them.
			Global.LoadFromXml("Content/Settings.xml");
			graphics = new GraphicsDeviceManager(this);
			graphics.PreferredBackBufferWidth = Global.Settings.ScreenWidth;
			graphics.PreferredBackBufferHeight = Global.Settings.ScreenHeight;
			graphics.IsFullScreen = !Global.Settings.ScreenWindowed;
			Content.RootDirectory = "Content";
			IsMouseVisible = true;
			Window.Title = "Ancient Trader";
		}

		static List<T> LoadList<T>(string path, string root)
		{
			// The XML root element name is given by root; the file is opened read-only and closed
			// when deserialization ends.
			XmlSerializer xs = new XmlSerializer(typeof(List<T>), new XmlRootAttribute(root));
			using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
				return xs.Deserialize(fs) as List<T>;
		}

		protected override void LoadContent()
		{
			// The sprite transform needs the graphics device's back buffer, so it is set only once
			// the device exists.
			spriteBatch = new SpriteBatch(GraphicsDevice);
			SetSpriteRenderTargetSize();
			tex_white = LoadTexture2D("game/white");

			texts = new Texts();
			texts.ReadFromXMLFile("Content/Texts/" + Global.Settings.Language + ".xml");
			texts.ReplaceSpecialChars();

			// Each icon's texture is loaded through the content manager; a later icon with the
			// same name replaces an earlier one.
			foreach (Icon icon in Icons.LoadFromXMLFile("Content/Icons.xml").icons)
			{
				icon.TextureHandle = LoadTexture2D(icon.Texture);
				icons[icon.Name] = icon;
			}
			// Every XML file in Content/Screens holds one screen, registered under its Name.
			foreach (string file in Directory.GetFiles("Content/Screens", "*.xml"))
			{
				Screen scr = Screen.LoadFromXMLFile(file);
				screens[scr.Name] = scr;
			}

			game_font = new AtgFont(this, "game", 19, 4, 0, 2);
			menu_font = new AtgFont(this, "menu", 31, 7, 0, 3);
			ruler_font = new AtgFont(this, "ruler", 15, 3, 0, 1);
			debug_font = new AtgFont(this, "debug", 13, 4, 0, 1);

			// CreateMonster looks up each monster card here by name, so a card named in
			// Monsters.xml must exist in Cards.xml.
			foreach (CardDef card in LoadList<CardDef>("Content/Cards.xml", "Cards"))
				CardDefinitionsByName[card.Name] = card;
			MonsterDefinitions = LoadList<MonsterDef>("Content/Monsters.xml", "Monsters");
			island_templates = IslandTemplates.LoadFromXMLFile("Content/Islands.xml");
			map_templates = MapTemplates.LoadFromXMLFile("Content/Maps.xml");

			audio_engine = new AudioEngine("Content/Audio/AncientTrader.xgs");
			wave_bank = new WaveBank(audio_engine, "Content/Audio/Waves.xwb");
			sound_bank = new SoundBank(audio_engine, "Content/Audio/Sounds.xsb");

			// Player settings are needed by ApplySettings, which in turn needs the audio engine
			// created just above.
			CurrentSettings = PlayerSettings.Load();
			ApplySettings();

			// Modes are created last, once all content is loaded, and registered under their own
			// Name; the strings "MainMenu" and "GameControlMode" used elsewhere must match those
			// names.
			foreach (ControlMode cm in new ControlMode[] { new MainMenu(this), new GameControlMode(this), new Upsell(this), new ShowScreen(this) })
				control_modes[cm.Name] = cm;
			SwitchControlMode("MainMenu");
		}

		public static bool IsTrialMode()
		{
			return Devel.IsTrial;
		}

		#region Content

		public string GetText(string id)
		{
			return texts[id];
		}

		public Texture2D LoadTexture2D(string asset)
		{
			return Content.Load<Texture2D>(asset);
		}

		/// <summary>
		/// A null or unknown name is logged and answered with "default_icon", which must therefore
		/// be defined in Icons.xml.
		/// </summary>
		public Icon GetIcon(string name)
		{
			Icon icon;
			if (name != null && icons.TryGetValue(name, out icon))
				return icon;
			Log.Out("GetIcon: unknown icon {0}\n", name);
			return icons["default_icon"];
		}

		/// <summary>
		/// Returns null for an unknown name; the drawing methods that take a screen do nothing when
		/// it is null.
		/// </summary>
		public Screen GetScreen(string name)
		{
			Screen scr;
			screens.TryGetValue(name, out scr);
			return scr;
		}

		/// <summary>
		/// Picks a random definition whose level range overlaps min_level..max_level, excluding the
		/// one with FightIcon "monster_9_big". If none overlaps, any definition but that one is
		/// used. The level is drawn from max(1, min_level) to max(1, max_level) inclusive, e.g. 0
		/// and 3 give rnd.Next(1, 4), a level of 1 to 3. The match's Random is used when a match
		/// exists.
		/// </summary>
		public Monster CreateMonster(int x, int y, int min_level, int max_level)
		{
			List<MonsterDef> defs = MonsterDefinitions.Where(d => d.FightIcon != "monster_9_big" && d.MinLevel <= max_level && d.MaxLevel >= min_level).ToList();
			if (defs.Count == 0)
				defs = MonsterDefinitions.Where(d => d.FightIcon != "monster_9_big").ToList();
			Random rnd = match != null ? match.Rnd : new Random();
			MonsterDef def = defs[rnd.Next(defs.Count)];
			int level = rnd.Next(Math.Max(1, min_level), Math.Max(1, max_level) + 1);
			return CreateMonster(def, x, y, level);
		}

		/// <summary>
		/// Every card name in def.Cards becomes an attack through AddAttack(1, ...), looked up in
		/// CardDefinitionsByName.
		/// </summary>
		public Monster CreateMonster(MonsterDef def, int x, int y, int level)
		{
			Monster m = new Monster();
			m.Set(x, y, def.Name, def.Avatar, def.Icon, def.FightIcon);
			foreach (string card in def.Cards)
				m.AddAttack(1, CardDefinitionsByName[card]);
			m.SetDisplayLevel(level);
			return m;
		}

		#endregion

		#region Control modes

		public ControlMode GetControlMode(string name)
		{
			ControlMode cm;
			control_modes.TryGetValue(name, out cm);
			return cm;
		}

		public GameControlMode GetGameControlMode()
		{
			return GetControlMode("GameControlMode") as GameControlMode;
		}

		public ControlMode CurrentControlMode
		{
			get { return cur_mode; }
		}

		/// <summary>
		/// Does nothing when the mode is already current. Otherwise the old mode leaves before the
		/// new one enters. Mouse state is cleared in between, so the click that caused the switch
		/// is not seen as a click in the new mode.
		/// </summary>
		public void SwitchControlMode(string name)
		{
			ControlMode next = GetControlMode(name);
			if (next == cur_mode)
				return;
			if (cur_mode != null)
				cur_mode.Leave(last_game_time);
			cur_mode = next;
			ClearMouseState();
			cur_mode.Enter(last_game_time);
		}

		public void SwitchToMainMenu()
		{
			SwitchControlMode("MainMenu");
		}

		// A match left by closing the program is saved, for the main menu to continue it.
		protected override void OnExiting(object sender, ExitingEventArgs args)
		{
			if (cur_mode is GameControlMode && !match.GameOver)
				(GetControlMode("MainMenu") as MainMenu).SaveMatch();
			base.OnExiting(sender, args);
		}

		#endregion

		#region Update and input

		/// <summary>
		/// Time and input are taken before the mode's Update, so the mode sees this frame's
		/// RealTime and this frame's button release.
		/// </summary>
		protected override void Update(GameTime gameTime)
		{
			last_game_time = gameTime;
			RealTime = gameTime.TotalGameTime.TotalSeconds;
			UpdateInput(Mouse.GetState());
			gamepad.Update();
			audio_engine.Update();
			cur_mode.Update(gameTime);
			base.Update(gameTime);
		}

		// Takes the mouse state of a new frame: a left click is the release of the left button.
		public void UpdateInput(MouseState ms)
		{
			old_mouse = mouse;
			mouse = ms;
			mouse_clicked_l = old_mouse.LeftButton == ButtonState.Pressed && mouse.LeftButton == ButtonState.Released;
			// Each button can report a click only once per frame, so this set starts empty every
			// frame.
			buttons_clicked.Clear();
		}

		/// <summary>
		/// Virtual units per back-buffer pixel, e.g. 1080 / 720 = 1.5 for a 720-pixel-high buffer.
		/// </summary>
		float MouseScale
		{
			get { return VirtualScreenHeight / GraphicsDevice.PresentationParameters.BackBufferHeight; }
		}

		/// <summary>
		/// Scales the mouse into virtual units and returns false when it lies off the virtual
		/// screen. At 1280x720, a mouse at (640, 360) gives (960, 540); this is inside the
		/// 1920-wide virtual screen, so the result is true.
		/// </summary>
		public bool MousePos(out int x, out int y)
		{
			x = (int)(mouse.X * MouseScale);
			y = (int)(mouse.Y * MouseScale);
			return mouse.X >= 0 && mouse.Y >= 0 && x < GetVirtualScreenSize().X && y < VirtualScreenHeight;
		}

		/// <summary>
		/// Ranges are half-open: x itself is inside, x + w is outside.
		/// </summary>
		public bool MouseIn(float x, float y, float w, float h)
		{
			int mx, my;
			MousePos(out mx, out my);
			return mx >= x && mx < x + w && my >= y && my < y + h;
		}

		public bool MouseMoved()
		{
			return mouse.X != old_mouse.X || mouse.Y != old_mouse.Y;
		}

		public bool MouseClickedL()
		{
			return mouse_clicked_l;
		}

		/// <summary>
		/// With old_mouse equal to mouse, MouseMoved is false. With buttons_drawn empty,
		/// ButtonClicked stays false until the next Draw records buttons again.
		/// </summary>
		public void ClearMouseState()
		{
			old_mouse = mouse;
			mouse_clicked_l = false;
			buttons_drawn.Clear();
		}

		// A button drawn in the last frame, released over by the left button in this one: reported once.
		public bool ButtonClicked(string id)
		{
			FRectangle r;
			if (!mouse_clicked_l || !buttons_drawn.TryGetValue(id, out r) || !MouseIn(r.X, r.Y, r.Width, r.Height))
				return false;
			return buttons_clicked.Add(id);
		}

		#endregion

		#region Audio and settings

		/// <summary>
		/// Sound and music cues come from the same sound bank; only their audio categories, whose
		/// volumes ApplySettings sets, tell them apart.
		/// </summary>
		public Cue GetSoundCue(string name)
		{
			return sound_bank.GetCue(name);
		}

		public Cue GetMusicCue(string name)
		{
			return sound_bank.GetCue(name);
		}

		public void PlaySoundCue(string name)
		{
			sound_bank.PlayCue(name);
		}

		public void ApplySettings()
		{
			// The "Music" and "Sounds" categories must exist in the audio project loaded in
			// LoadContent.
			audio_engine.GetCategory("Music").SetVolume(CurrentSettings.MusicVolume);
			audio_engine.GetCategory("Sounds").SetVolume(CurrentSettings.SoundVolume);
		}

		public void SaveSettings()
		{
			CurrentSettings.Save();
		}

		#endregion

		#region Network

		public bool IsHost
		{
			// Without a session, this machine acts as host.
			get { return ns == null || ns.IsHost; }
		}

		public bool NetIsOk
		{
			get { return ns != null && !ns.IsDisposed; }
		}

		public bool IsLocalPlayer(Player p)
		{
			// In a network session, a player is local when one of this machine's gamers has it as
			// Tag.
			if (NetIsOk)
				return ns.LocalGamers.Any(g => g.Tag == p);
			return Match.IsHumanPlayer(p);
		}

		#endregion

		#region Drawing

		protected override void Draw(GameTime gameTime)
		{
			// Cleared first, so only buttons drawn in this frame can be clicked in the next
			// Update.
			buttons_drawn.Clear();
			GraphicsDevice.Clear(Color.Black);
			cur_mode.Draw(gameTime);
			base.Draw(gameTime);
		}

		public Vector2 GetVirtualScreenSize()
		{
			PresentationParameters pp = GraphicsDevice.PresentationParameters;
			// Width = round(1080 * width / height), e.g. 1350 for a 1280x1024 back buffer.
			return new Vector2((float)Math.Round(VirtualScreenHeight * pp.BackBufferWidth / pp.BackBufferHeight), VirtualScreenHeight);
		}

		public Rectangle GetVirtualScreenRectangle()
		{
			return new Rectangle(0, 0, (int)GetVirtualScreenSize().X, (int)VirtualScreenHeight);
		}

		public float GetDialogOpacity(double start_time)
		{
			// Rises linearly from 0 to 1 over DialogFadeIn seconds after start_time, e.g. 0.5
			// after 0.25 s of a 0.5 s fade; clamped at both ends.
			return (float)Math.Max(0, Math.Min(1, (RealTime - start_time) / Global.Settings.DialogFadeIn));
		}

		public Color GetFontColor(TextColor c)
		{
			Settings s = Global.Settings;
			switch (c)
			{
				case TextColor.Grey: return s.GreyTextColor;
				case TextColor.Disabled: return s.DisabledTextColor;
				case TextColor.TradeActive: return s.TradeActiveTextColor;
				case TextColor.TradeUnable: return s.TradeUnableTextColor;
				case TextColor.CardNumber: return s.CardNumberColor;
				case TextColor.Ruler: return s.RulerColor;
				case TextColor.AcceptedQuest: return s.AcceptedQuest;
				case TextColor.AcceptedQuestGrey: return s.AcceptedQuestGrey;
				case TextColor.TutorialTextColor: return s.TutorialTextColor;
				// TextColor.Normal and any value without its own case use NormalTextColor.
				default: return s.NormalTextColor;
			}
		}

		public Color GetFontColor(byte alpha, TextColor c)
		{
			Color col = GetFontColor(c);
			col.A = alpha;
			return col;
		}

		// Sprites are given in virtual screen pixels, or in target pixels while a render target of that size is set.
		public void SetSpriteRenderTargetSize(int w, int h)
		{
			// The identity transform makes sprite coordinates target pixels; it takes effect at
			// the next SpriteBegin.
			sprite_transform = Matrix.Identity;
		}

		public void SetSpriteRenderTargetSize()
		{
			// Scales virtual units down to pixels, e.g. 720 / 1080 = 0.667, so the virtual height
			// of 1080 fills a 720-pixel buffer.
			float s = 1f / MouseScale;
			sprite_transform = Matrix.CreateScale(s, s, 1);
		}

		public void SpriteBegin()
		{
			if (sprite_begun)
				return;
			sprite_begun = true;
			// Sprites are drawn in call order, blended with non-premultiplied alpha, sampled
			// linearly with clamped edges, and transformed by sprite_transform.
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.LinearClamp, null, RasterizerState.CullNone, null, sprite_transform);
		}

		public void SpriteEnd()
		{
			if (!sprite_begun)
				return;
			sprite_begun = false;
			spriteBatch.End();
		}

		public void SpriteDraw(Texture2D tex, FRectangle dest, Color col)
		{
			// The source rectangle (0, 0, 1, 1) is the whole texture.
			SpriteDraw(tex, dest, new FRectangle(0, 0, 1, 1), col, SpriteEffect.Normal, 0);
		}

		public void SpriteDraw(Texture2D tex, FRectangle dest, FRectangle src, Color col)
		{
			SpriteDraw(tex, dest, src, col, SpriteEffect.Normal, 0);
		}

		public void SpriteDraw(Texture2D tex, FRectangle dest, FRectangle src, Color col, SpriteEffect eff)
		{
			SpriteDraw(tex, dest, src, col, eff, 0);
		}

		// src is in texture coordinates (0..1); a negative dest width or height mirrors the sprite.
		// Every SpriteEffect mode is drawn as a plain alpha-blended sprite; NormalClipped is cut to ClipWindow,
		// and MinimapTile covers its rectangle with the texture handed in as MinimapTexture.
		public void SpriteDraw(Texture2D tex, FRectangle dest, FRectangle src, Color col, SpriteEffect eff, float rotation)
		{
			SpriteEffects flip = SpriteEffects.None;
			// A negative width moves X to the left edge and makes the rectangle positive, e.g. X
			// 100, width -40 becomes X 60, width 40, flipped horizontally.
			if (dest.Width < 0)
			{
				dest.X += dest.Width;
				dest.Width = -dest.Width;
				flip |= SpriteEffects.FlipHorizontally;
			}
			if (dest.Height < 0)
			{
				dest.Y += dest.Height;
				dest.Height = -dest.Height;
				flip |= SpriteEffects.FlipVertically;
			}
			// The tex and src arguments are replaced by the effect's minimap texture and
			// rectangle.
			if (eff == SpriteEffect.MinimapTile)
			{
				Vector4 r = (Vector4)eff_sprites.Parameters["MinimapTextureRect"].Value;
				tex = (Texture2D)eff_sprites.Parameters["MinimapTexture"].Value;
				src = new FRectangle(r.X, r.Y, r.Z, r.W);
			}
			// A clipped sprite lying wholly outside ClipWindow is skipped.
			if (eff == SpriteEffect.NormalClipped && !ClipRectangle(ref dest, ref src, flip))
				return;
			if (dest.Width <= 0 || dest.Height <= 0)
				return;
			// The source is converted to texels, at least one each way, e.g. width 0.25 of a
			// 256-texel texture gives 64.
			Rectangle sr = new Rectangle((int)(src.X * tex.Width), (int)(src.Y * tex.Height), Math.Max(1, (int)(src.Width * tex.Width)), Math.Max(1, (int)(src.Height * tex.Height)));
			// The scale stretches the source over dest; the origin is at the source's centre, so a
			// rotation turns the sprite about the centre of dest.
			Vector2 scale = new Vector2(dest.Width / sr.Width, dest.Height / sr.Height);
			Vector2 origin = new Vector2(sr.Width / 2f, sr.Height / 2f);
			Vector2 pos = new Vector2(dest.X + dest.Width / 2, dest.Y + dest.Height / 2);
			spriteBatch.Draw(tex, pos, sr, col, rotation, origin, scale, flip, 0);
		}

		/// <summary>
		/// Intersects dest with ClipWindow and trims src by the same fractions, returning false
		/// when nothing overlaps. For dest X 0, width 100, src X 0, width 1, and a clip from 20 to
		/// 100: left = 20 and su = 0.01, so src becomes X 0.2, width 0.8 and dest becomes X 20,
		/// width 80. When flipped, the trimmed amounts swap sides, because the mirrored texture's
		/// left edge lands on dest's right.
		/// </summary>
		bool ClipRectangle(ref FRectangle dest, ref FRectangle src, SpriteEffects flip)
		{
			float x1 = Math.Max(dest.X, ClipWindow.X), x2 = Math.Min(dest.X + dest.Width, ClipWindow.Y);
			float y1 = Math.Max(dest.Y, ClipWindow.Z), y2 = Math.Min(dest.Y + dest.Height, ClipWindow.W);
			if (x1 >= x2 || y1 >= y2)
				return false;
			float su = src.Width / dest.Width, sv = src.Height / dest.Height;
			float left = x1 - dest.X, right = dest.X + dest.Width - x2, top = y1 - dest.Y, bottom = dest.Y + dest.Height - y2;
			if ((flip & SpriteEffects.FlipHorizontally) != 0)
			{
				float t = left; left = right; right = t;
			}
			if ((flip & SpriteEffects.FlipVertically) != 0)
			{
				float t = top; top = bottom; bottom = t;
			}
			src = new FRectangle(src.X + left * su, src.Y + top * sv, src.Width - (left + right) * su, src.Height - (top + bottom) * sv);
			dest = new FRectangle(x1, y1, x2 - x1, y2 - y1);
			return true;
		}

		/// <summary>
		/// The icon's part of its texture, computed from the texture's size.
		/// </summary>
		FRectangle IconSource(Icon icon)
		{
			return icon.ComputeFRectangle(icon.TextureHandle.Width, icon.TextureHandle.Height);
		}

		public void DrawIcon(string icon, FRectangle dest, Color col, SpriteEffect eff)
		{
			DrawIcon(GetIcon(icon), dest, col, eff);
		}

		public void DrawIcon(Icon icon, FRectangle dest, Color col, SpriteEffect eff)
		{
			SpriteDraw(icon.TextureHandle, dest, IconSource(icon), col, eff, 0);
		}

		public void DrawIconToRectangle(string icon, FRectangle r, Color col, AlignFlags align)
		{
			DrawIconToRectangle(GetIcon(icon), r, col, align, SpriteEffect.Normal, 0);
		}

		public void DrawIconToRectangle(Icon icon, FRectangle r, Color col, AlignFlags align)
		{
			DrawIconToRectangle(icon, r, col, align, SpriteEffect.Normal, 0);
		}

		public void DrawIconToRectangle(string icon, FRectangle r, Color col, AlignFlags align, SpriteEffect eff, float rotation)
		{
			DrawIconToRectangle(GetIcon(icon), r, col, align, eff, rotation);
		}

		// Fill stretches the icon over r, FillKeepRatio fits it in r, otherwise it keeps its own size;
		// then it is aligned in r (centred unless Left/Right, Top/Bottom) and mirrored by HMirror/VMirror.
		public void DrawIconToRectangle(Icon icon, FRectangle r, Color col, AlignFlags align, SpriteEffect eff, float rotation)
		{
			Rectangle ir = icon.ComputeRectangle(icon.TextureHandle.Width, icon.TextureHandle.Height);
			float w = ir.Width, h = ir.Height;
			if ((align & AlignFlags.Fill) != 0)
			{
				w = r.Width;
				h = r.Height;
			}
			else if ((align & AlignFlags.FillKeepRatio) != 0)
			{
				float s = Math.Min(r.Width / w, r.Height / h);
				w *= s;
				h *= s;
			}
			FRectangle d = new FRectangle(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
			if ((align & AlignFlags.Left) != 0)
				d.X = r.X;
			else if ((align & AlignFlags.Right) != 0)
				d.X = r.X + r.Width - w;
			if ((align & AlignFlags.Top) != 0)
				d.Y = r.Y;
			else if ((align & AlignFlags.Bottom) != 0)
				d.Y = r.Y + r.Height - h;
			if ((align & AlignFlags.HMirror) != 0)
			{
				d.X += d.Width;
				d.Width = -d.Width;
			}
			if ((align & AlignFlags.VMirror) != 0)
			{
				d.Y += d.Height;
				d.Height = -d.Height;
			}
			SpriteDraw(icon.TextureHandle, d, IconSource(icon), col, eff, rotation);
		}

		FRectangle RegionRectangle(Screen scr, BaseRegion r)
		{
			// Regions are resolved against the whole virtual screen, from its origin.
			return r.GetRectangle(Vector2.Zero, GetVirtualScreenSize(), scr);
		}

		public void DrawIconToRegion(Screen scr, string icon, string region, Color col, AlignFlags align)
		{
			// Nothing is drawn when the screen or the region is missing.
			BaseRegion r = scr == null ? null : scr.GetRegion(region);
			if (r != null)
				DrawIconToRectangle(icon, RegionRectangle(scr, r), col, align);
		}

		public void DrawScreen(Rectangle r, Screen scr)
		{
			DrawScreen(r, scr, (string)null, 1f);
		}

		public void DrawScreen(Rectangle r, Screen scr, float opacity)
		{
			DrawScreen(r, scr, (string)null, opacity);
		}

		public void DrawScreen(Rectangle r, Screen scr, string condition, float opacity)
		{
			// An element is shown when its Condition occurs as a substring of condition; a null
			// condition shows only elements without a Condition.
			DrawScreen(r, scr, reg => condition != null && condition.Contains(reg.Condition), opacity);
		}

		// Draws the erase colour, the icons and the text regions of a screen into r; an element with a
		// Condition is drawn only when enable accepts it.
		public void DrawScreen(Rectangle r, Screen scr, EnableRegion enable, float opacity)
		{
			if (scr == null)
				return;
			Vector2 pos = new Vector2(r.X, r.Y), size = new Vector2(r.Width, r.Height);
			FRectangle fr = new FRectangle(r.X, r.Y, r.Width, r.Height);
			byte alpha = (byte)(255 * opacity);
			// The erase colour's own alpha is scaled by opacity; a fully transparent erase colour
			// draws nothing.
			if (scr.EraseColor.A > 0)
				SpriteDraw(tex_white, fr, new Color(scr.EraseColor, (int)(scr.EraseColor.A * opacity)));
			Func<BaseRegion, bool> shown = reg => string.IsNullOrEmpty(reg.Condition) || (enable != null && enable(reg));
			foreach (ScreenIcon si in scr.IconList.Where(shown))
				DrawIcon(si.IconName, si.GetRectangle(pos, size, scr), new Color((byte)255, (byte)255, (byte)255, alpha), SpriteEffect.Normal);
			// A TextRegion's Font indexes this array; values above 3 use debug_font.
			AtgFont[] fonts = { game_font, menu_font, ruler_font, debug_font };
			foreach (TextRegion tr in scr.TextRegionList.Where(shown))
			{
				// Text regions without an Id draw nothing; the rest take their text from texts by
				// Id.
				if (!string.IsNullOrEmpty(tr.Id))
					DrawTextToRectangle(texts[tr.Id], tr.GetRectangle(pos, size, scr), fonts[Math.Min(tr.Font, 3)], tr.ShadowX, tr.ShadowY, GetFontColor(alpha, tr.Color), tr.Align1 | tr.Align2 | tr.Align3, tr.Scale);
			}
		}

		// Draws a clickable icon; true while the left button is held over it.
		public bool DrawButtonToRect(string icon, string button_id, FRectangle r, Color col, AlignFlags align)
		{
			// Recorded under button_id so ButtonClicked can test this rectangle in the next
			// Update.
			buttons_drawn[button_id] = r;
			bool pressed = mouse.LeftButton == ButtonState.Pressed && MouseIn(r.X, r.Y, r.Width, r.Height);
			// A pressed button is darkened 30% toward black; its alpha is kept.
			DrawIconToRectangle(icon, r, pressed ? Color.Lerp(col, new Color(0, 0, 0, (int)col.A), 0.3f) : col, align);
			return pressed;
		}

		public bool DrawButton(Screen scr, string icon, string button_id, Color col)
		{
			// The button's region has the same name as the button id; without it, nothing is drawn
			// and the result is false.
			BaseRegion r = scr == null ? null : scr.GetRegion(button_id);
			if (r == null)
				return false;
			return DrawButtonToRect(icon, button_id, RegionRectangle(scr, r), col, AlignFlags.Fill);
		}

		public bool DrawTextButton(Screen scr, string icon, string text, string button_id, AtgFont font, int shadow_x, int shadow_y, Color col, AlignFlags align, float scale)
		{
			// The icon is drawn white with the colour's alpha, and the text in the colour itself.
			return DrawTextButton(scr, icon, text, button_id, font, shadow_x, shadow_y, new Color((byte)255, (byte)255, (byte)255, col.A), align, scale, col);
		}

		public bool DrawTextButton(Screen scr, string icon, string text, string button_id, AtgFont font, int shadow_x, int shadow_y, Color col, AlignFlags align, float scale, Color text_col)
		{
			bool pressed = DrawButton(scr, icon, button_id, col);
			DrawTextToRegion(scr, text, button_id, font, shadow_x, shadow_y, text_col, align, scale);
			return pressed;
		}

		public void DrawTextToRegion(Screen scr, string text, string region, AtgFont font, int shadow_x, int shadow_y, Color col)
		{
			DrawTextToRegion(scr, text, region, font, shadow_x, shadow_y, col, AlignFlags.HCenter | AlignFlags.VCenter, 1f);
		}

		public void DrawTextToRegion(Screen scr, string text, string region, AtgFont font, int shadow_x, int shadow_y, Color col, AlignFlags align)
		{
			DrawTextToRegion(scr, text, region, font, shadow_x, shadow_y, col, align, 1f);
		}

		public void DrawTextToRegion(Screen scr, string text, string region, AtgFont font, int shadow_x, int shadow_y, Color col, AlignFlags align, float scale)
		{
			// Nothing is drawn when the screen or the region is missing.
			BaseRegion r = scr == null ? null : scr.GetRegion(region);
			if (r != null)
				DrawTextToRectangle(text, RegionRectangle(scr, r), font, shadow_x, shadow_y, col, align, scale);
		}

		public void DebugString(AtgFont font, string text, Vector2 pos, Color col)
		{
			// Written from the top left into a box 4096 wide.
			DrawTextToRectangle(text, new FRectangle(pos.X, pos.Y, 4096, 0), font, 0, 0, col, AlignFlags.Left | AlignFlags.Top, 1f);
		}

		// Writes text into r through AtgFont.WriteText, first as a shadow offset by (shadow_x, shadow_y).
		public void DrawTextToRectangle(string text, FRectangle r, AtgFont font, int shadow_x, int shadow_y, Color col, AlignFlags align, float scale)
		{
			AtgFont.WriteOpt opt = new AtgFont.WriteOpt();
			opt.Text = text;
			opt.ScaleX = opt.ScaleY = scale;
			opt.Flags = 0;
			// Right wins over HCenter and Bottom over VCenter; with neither, no alignment flag is
			// set.
			if ((align & AlignFlags.WrapText) != 0) opt.Flags |= AtgFont.WriteOpt.Flag.WrapText;
			if ((align & AlignFlags.Right) != 0) opt.Flags |= AtgFont.WriteOpt.Flag.HAlignRight;
			else if ((align & AlignFlags.HCenter) != 0) opt.Flags |= AtgFont.WriteOpt.Flag.HAlignCenter;
			if ((align & AlignFlags.Bottom) != 0) opt.Flags |= AtgFont.WriteOpt.Flag.VAlignBottom;
			else if ((align & AlignFlags.VCenter) != 0) opt.Flags |= AtgFont.WriteOpt.Flag.VAlignCenter;
			// Switches textures every half second: e.g. RealTime 1.6 gives 3, which is odd, so the
			// pressed texture is used.
			Texture2D special = SpecialCharsAnimationEnabled && (int)(RealTime * 2) % 2 == 1 ? font.TextureSpecialCharsPressed : font.TextureSpecialChars;
			if (shadow_x != 0 || shadow_y != 0)
			{
				// The shadow is black at half alpha and drawn without special characters.
				Color shadow = new Color(0, 0, 0, col.A / 2);
				WriteText(font, opt, r.X + shadow_x, r.Y + shadow_y, r, shadow, null);
			}
			WriteText(font, opt, r.X, r.Y, r, col, special);
		}

		void WriteText(AtgFont font, AtgFont.WriteOpt opt, float x, float y, FRectangle r, Color col, Texture2D special)
		{
			// Positions the text box at (x, y) with r's size, so the shadow pass moves the whole
			// box.
			opt.Left = x;
			opt.Top = y;
			opt.Right = x + r.Width;
			opt.Bottom = y + r.Height;
			// Ordinary glyphs become sprites in col; special characters are drawn from special,
			// ignoring the texture passed in, in white with col's alpha, and are skipped when
			// special is null.
			font.WriteText(opt,
				(tex, x0, x1, y0, y1, u0, u1, v0, v1) => SpriteDraw(tex, new FRectangle(x0, y0, x1 - x0, y1 - y0), new FRectangle(u0, v0, u1 - u0, v1 - v0), col),
				(tex, code, x0, x1, y0, y1, u0, u1, v0, v1) =>
				{
					if (special != null)
						SpriteDraw(special, new FRectangle(x0, y0, x1 - x0, y1 - y0), new FRectangle(u0, v0, u1 - u0, v1 - v0), new Color((byte)255, (byte)255, (byte)255, col.A));
				});
		}

		#endregion
	}
}
