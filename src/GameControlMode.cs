/*
 * Runs the in-match screen, updating the camera, music and pause menu and drawing the map, ships,
 * fog, HUD and every modal dialog. Update advances the match clock, scrolls the view toward the
 * local ship or the mouse edge, picks the music cue and opens the game menu. Draw then paints in a
 * fixed order: the minimap into its own render target, then map paper, borders, decorations,
 * islands, animated tiles, ports, ships sorted by tile row, path arrows, fog and cursor
 * highlights, and finally the HUD and whichever dialog the match state calls for. The map layers
 * share view_x/view_y, a pixel offset into the bordered map where one tile is 128 pixels. Most of
 * them swap in the viewport from GetGameViewport and restore the previous one before returning.
 * Enter has to run before the first Draw because it creates the minimap render target that
 * RenderMiniMap and DrawGameScreen draw into and from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Input;
using System.Runtime;

namespace At
{
	/// <summary>
	/// Control mode active while a match is being played; it reads and writes the shared match
	/// through game.match and keeps only camera, music and texture state of its own.
	/// </summary>
	public class GameControlMode : ControlMode
	{
		/// <summary>
		/// Signature of the local draw_waves lambda in DrawAttackScreen, so the wave strips can be
		/// drawn from more than one combat state with the same clip and timing.
		/// </summary>
		public delegate void DrawAction();
		/// <summary>
		/// Pixels per map tile on the minimap render target, against 128 in the main view, so
		/// minimap coordinates are main-view coordinates divided by 16.
		/// </summary>
		private const int MINIMAP_TILE_SIZE = 8;
		/// <summary>
		/// When true, the fog passes and the minimap clouds return early, and ports and ships are
		/// drawn without checking the player's visibility bitmap.
		/// </summary>
		private bool DebugDisableFog = false;
	    /// <summary>
	    /// Switches on the per-player debug text in Draw and the overlay next to ships in
	    /// RenderPlayers.
	    /// </summary>
	    private bool DebugShowAI = false;
		/// <summary>
		/// Name of the cue now playing; an empty string means none, so the next SetActiveMusic call
		/// always starts a cue.
		/// </summary>
		private string cur_music = "";
		/// <summary>
		/// Cue started by SetActiveMusic; kept so it can be stopped before another one starts or
		/// when the mode is left.
		/// </summary>
		private Cue cur_music_cue = null;

		/// <summary>
		/// Corner tiles indexed as used by RenderMap: 0 top-left, 1 top-right, 2 bottom-left, 3
		/// bottom-right.
		/// </summary>
		public Texture2D [] map_corners;
		/// <summary>
		/// Border strips in load order left, top, right, bottom; RenderMap picks index 0 for column
		/// 0, 1 for row 0, 2 for the right column and 3 for the bottom row.
		/// </summary>
		public Texture2D [] map_borders;
		/// <summary>
		/// Plain white texture tinted per tile by the debug map renderers.
		/// </summary>
		public Texture2D tex_white;

		/// <summary>
		/// Mask sprite drawn over hidden tiles by RenderClouds and, with the MinimapTile effect, by
		/// the minimap cloud pass.
		/// </summary>
		public Texture2D map_cloud_mask = null;

		/// <summary>
		/// MoveView clamps this to the range 0 to LevelW minus the viewport width; renderers
		/// truncate it to int before use.
		/// </summary>
		public double view_x = 0; // In pixels - off map top left corner
		public double view_y = 0;
		/// <summary>
		/// Created by CreateMinimap from the current map size, redrawn by RenderMiniMap each frame
		/// outside port, and stretched into the HUD by DrawGameScreen.
		/// </summary>
		protected RenderTarget2D rt_minimap = null;
		/// <summary>
		/// Minimap size in pixels, 8 per tile including the border on both sides.
		/// </summary>
		protected int minimap_w = 0, minimap_h = 0;
		/// <summary>
		/// When set, MoveView steers toward the focus tile instead of following the mouse; it
		/// clears itself once the view moves by less than one pixel on both axes.
		/// </summary>
		public bool focus_view = false;

		/// <summary>
		/// Draws the dialog that closes a fight: the popup background, the winner's icon and a
		/// message chosen by whether the single human player won, lost or was not involved.
		/// </summary>
		private void DrawAttackFinished(Screen scr, Color dialog_color, Color text_color)
		{
			const int text_scale = 2;

			// The winner is the attacker when last_fight_result is AttackerWon and the victim
			// otherwise; the loser is the other side of the same test.
			Player winner = (game.match.combat.last_fight_result == Combat.FightResult.AttackerWon) ? game.match.combat.attacker : game.match.combat.victim;
			Player victim = (game.match.combat.last_fight_result == Combat.FightResult.AttackerWon) ? game.match.combat.victim : game.match.combat.attacker;

			game.DrawIconToRegion(scr, "popup_back", "InfoDialog", dialog_color, AlignFlags.FillKeepRatio);
			game.DrawIconToRegion(scr, winner.Icon, "InfoDialogIcon", dialog_color, AlignFlags.FillKeepRatio);

			// Both tests also require a match with a single human player, so with no single human
			// player both are false and the neutral message further down is shown.
			bool winner_is_human_player = Match.IsHumanPlayer(winner) && (game.match.single_human_player == winner);
			bool victim_is_human_player = Match.IsHumanPlayer(victim) && (game.match.single_human_player == victim);

			if (winner_is_human_player && !victim_is_human_player)
				game.DrawTextToRegion(scr, string.Format(game.GetText("YouWonGold"), winner.Name, winner.WinReward), "InfoDialogMsg", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter);
			else if (victim_is_human_player && !winner_is_human_player)
			{
				// A loser with a non-empty LooserMsg gets it inserted into the YouLostMsg text;
				// otherwise the plain YouLost text is used.
				if (victim.LooserMsg.Length > 0)
					game.DrawTextToRegion(scr, string.Format(game.GetText("YouLostMsg"), victim.LooserMsg), "InfoDialogMsg", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter);
				else
					game.DrawTextToRegion(scr, game.GetText("YouLost"), "InfoDialogMsg", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter);
			}
			else
			{
				// The reward is shown when above zero; a zero or negative reward is shown as 0 in
				// the same message.
				if (winner.WinReward > 0)
					game.DrawTextToRegion(scr, string.Format(game.GetText("SomebodyWonGold"), winner.Name, winner.WinReward), "InfoDialogMsg", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter);
				else
					game.DrawTextToRegion(scr, string.Format(game.GetText("SomebodyWonGold"), winner.Name, 0), "InfoDialogMsg", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter);
			}

			// Continue label in the first button region beside the OK button drawn next.
			game.DrawTextToRegion(scr, game.GetText("ButtonsPopupContinue"), "InfoDialogButton0", game.game_font, 0, 0, text_color, AlignFlags.Right | AlignFlags.VCenter);
			game.DrawButton(scr, "button_ok", "ButtonOk", dialog_color);
		}

		/// <summary>
		/// Clamps x to the vmin..vmax range mapped onto 0..1 and applies the cubic 3x² − 2x³ ease.
		/// For vmin 0, vmax 2 and x 0.5 the scaled value is 0.25 and the result 0.0625 × 2.5 =
		/// 0.15625; x 1 gives exactly 0.5.
		/// </summary>
		private float SmoothStep(float vmin, float vmax, float x)
		{
			x = Math.Max(0.0f, Math.Min(1.0f, (x - vmin) / (vmax - vmin)));
			return x * x * (3.0f - 2.0f * x);
		}

		/// <summary>
		/// Draws the combat dialog over the dimmed map: either the result dialog, or the two ships
		/// bobbing over waves with their attack cards, in the input layout or in the fight
		/// animation where the chosen cards fly to the centre. It opens its own sprite batch and
		/// closes it at the end.
		/// </summary>
		private void DrawAttackScreen()
		{
			const int text_scale = 2;
			
			// Opacity of the whole dialog, rising from the time the attack screen was shown; it
			// scales the fade of the map and the alpha of the dialog and text colours.
			float blend = game.GetDialogOpacity(game.match.ShowAttackScreenStartTime);
			byte opacity = (byte)(255.0f * blend);
			Color dialog_color = new Color((byte)255, (byte)255, (byte)255, opacity);
			Color shadow_color = new Color(dialog_color.R / 2, dialog_color.G / 2, dialog_color.B / 2, dialog_color.A);
			Color text_color = game.GetFontColor(opacity, TextColor.Normal);
			Color text_color_grey = game.GetFontColor(opacity, TextColor.Grey);
			Color card_number_color = game.GetFontColor(opacity, TextColor.CardNumber);
			Color card_number_shadow_color = new Color(card_number_color.R / 2, card_number_color.G / 2, card_number_color.B / 2, card_number_color.A);
			
			// Dims everything drawn so far by the same opacity before the dialog is painted over
			// it.
			FadeExistingGraphics(blend);

			// Marks shown on a card only while that side may pick it; the array is indexed by the
			// attack's type, so its order must follow the attack type values.
			string [] attack_marks = { "\uF000", "\uF001", "\uF002" };

			SpriteBatch sb = game.spriteBatch;
			GraphicsDevice device = game.GraphicsDevice;

			// The combat layout comes from the GameAttack screen, whose regions name every slot
			// used below.
			Screen scr = game.GetScreen("GameAttack");
			if (scr == null)
			{
				game.SpriteEnd();
				return;
			}
			
			// Current player, fetched but left unused by the layout below.
			Player current_human_player = game.match.GetCurrentPlayer();

			// One batch covers the whole dialog; DrawVanishingCard ends and restarts it internally
			// and leaves it open again.
			game.SpriteBegin();

			// Once the fight is over, only the result dialog is drawn, without the ships or cards.
			if (game.match.combat.state == Combat.State.FightFinished)
			{
				DrawAttackFinished(scr, dialog_color, text_color);
			}
			else
			{
				// Draws the screen's static graphics at the dialog blend before the animated
				// parts.
				game.DrawScreen(game.GetVirtualScreenRectangle(), scr, blend);

				var c = game.match.combat;

				// Define clip window

				BaseRegion clip_region = scr.GetRegion("ClipArea");
				// The clip area region is turned into virtual-screen pixels; draws with
				// SpriteEffect.NormalClipped below are confined to it.
				var clip_rect = clip_region.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);
				// ClipWindow is packed as (left, right, top, bottom); for a clip rectangle at X
				// 100, Y 50 of size 800 × 600 it becomes (100, 900, 50, 650).
				game.ClipWindow = new Vector4((int)clip_rect.X, (int)(clip_rect.X + clip_rect.Width), (int)clip_rect.Y, (int)(clip_rect.Y + clip_rect.Height));

				// Attacker icon

				var attacker_rc = scr.GetRegion("AttackerIcon").GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);
				// Vertical bob of 4 pixels at 2 radians per second, phase-shifted by the player Id
				// modulo 100 so attacker and victim do not move in step.
				attacker_rc.Y += (float)Math.Sin(2 * game.match.t + ((game.match.combat.attacker.Id % 100) * 1.5)) * 4;

				// Slow roll of at most 0.02 radians, using a different frequency and phase factor
				// from the bob.
				float attacker_rot = (float)Math.Sin(1 * game.match.t + ((game.match.combat.attacker.Id % 100) * 0.5)) * 0.02f;

				// Victim icon

				var victim_rc = scr.GetRegion("VictimIcon").GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);
				victim_rc.Y += (float)Math.Sin(2 * game.match.t + ((game.match.combat.victim.Id % 100) * 1.5)) * 4;

				float victim_rot = (float)Math.Sin(1 * game.match.t + ((game.match.combat.victim.Id % 100) * 0.5)) * 0.02f;

				// Two wave strips of 1024 × 128 along the bottom of the clip area, each circling
				// by 8 pixels across and 4 pixels down with its own phase; they are drawn after
				// the ships so they overlap the hulls.
				DrawAction draw_waves = () =>
				{
					// Initial Y and size of the wave rectangle; the X and Y are overwritten just
					// below, so only the width and height carry over.
					var wave_dest_rc = new FRectangle(clip_rect.X, clip_rect.Y + clip_rect.Height - 128, 1024, 128);
					// The constant offsets 2.34 and 4.45 put the two strips out of phase so they
					// do not rise and fall together.
					double wave_ang = 2 * game.match.t + 2.34;
					wave_dest_rc.X = clip_rect.X + (float)Math.Cos(wave_ang) * 8.0f - 100;
					wave_dest_rc.Y = clip_rect.Y + clip_rect.Height - 128 + (float)Math.Sin(wave_ang) * 4;
                
					game.DrawIconToRectangle("wave", wave_dest_rc, Color.White, AlignFlags.FillKeepRatio, SpriteEffect.NormalClipped, 0);

					// The second strip sits 64 pixels right of and 32 pixels below the first.
					wave_ang = 2 * game.match.t + 4.45;
					wave_dest_rc.X = clip_rect.X + (float)Math.Cos(wave_ang) * 8.0f + 64 - 100;
					wave_dest_rc.Y = clip_rect.Y + clip_rect.Height - 128 + 32 + (float)Math.Sin(wave_ang) * 4;
					game.DrawIconToRectangle("wave", wave_dest_rc, Color.White, AlignFlags.FillKeepRatio, SpriteEffect.NormalClipped, 0);				
				};
				
				// Local copy of the combat state so it can be overridden for the recover case
				// without touching the combat itself.
				var state = c.state;

				// Set when the input layout is drawn only because the fight-animation lists are
				// missing; it disables both sides' cards.
				bool input_mode_recover = false;
				
				// Any state except PlayerInput reads the draw_ lists, so when either is null the
				// input layout is drawn instead, with input_mode_recover keeping both sides greyed
				// out.
				if (state != Combat.State.PlayerInput)
				{
					if ((c.draw_attacker_attacks_left == null) || (c.draw_victim_attacks_left == null))
					{
						// This happens after loading a game
						state = Combat.State.PlayerInput;
						input_mode_recover = true;
					}
				}

				// States without a case here, such as FightFinished, were handled above, so the
				// switch draws nothing for them.
				switch (state)
				{
					// Layout while cards are being chosen: each side's ship, name and remaining
					// cards, with the side that may choose shown in normal colour and given card
					// marks.
					case Combat.State.PlayerInput:
					{
						game.DrawIconToRegion(scr, "pyramid", "pyramid", Color.White, AlignFlags.FillKeepRatio);

						// Card numbers fade in over two thirds of a second after input starts: 0.4
						// seconds in gives 1.5 × 0.4 = 0.6, an alpha of 153.
						byte card_blend = (byte) (255.0f * Math.Min(1.0f, 1.5f * (float) (game.match.t - game.match.combat.last_player_input_start)));

						// In this layout the live lists of remaining attacks are shown, not the
						// draw_ snapshots used during the fight.
						List<Attack> draw_attacks = c.attacker_attacks_left;
						// The attacker may choose when both sides choose at once, or when it is
						// the attacker's turn and the attacker is human; recover mode disables
						// this.
						bool enabled = (!input_mode_recover) && ((c.simultaneous_input) || ((c.attacker_input) && (Match.IsHumanPlayer(c.attacker))));
						
						Color icol = Color.White;
						icol.A = dialog_color.A;
						
						game.DrawIconToRegion(scr, game.match.combat.attacker.Icon, "TopPicture", icol, AlignFlags.FillKeepRatio | AlignFlags.HMirror);
						game.DrawIconToRectangle(game.match.combat.attacker.BigIcon, attacker_rc, dialog_color, AlignFlags.FillKeepRatio | AlignFlags.HMirror, SpriteEffect.NormalClipped, attacker_rot);
						game.DrawTextToRegion(scr, game.match.combat.attacker.Name, "TopName", game.game_font, text_scale, text_scale, enabled ? text_color : text_color_grey, AlignFlags.HCenter | AlignFlags.VCenter);

						// Numbers use the lower of the card fade-in alpha and the dialog alpha, so
						// they never appear before the dialog itself.
						Color number_col = new Color(card_number_color.R, card_number_color.G, card_number_color.B, Math.Min(card_blend, dialog_color.A));

						// Card i goes into region TopAttack{i}, so the screen needs a region for
						// every card a player can hold.
						for (int i = 0; i < draw_attacks.Count; i++)
						{
							var rg = scr.GetRegion(string.Format("TopAttack{0}", i));
							var dest_rect = rg.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);

							// The mark passed in follows the card's attack type and is null when
							// the side may not choose.
							DrawCard(dest_rect, icol, number_col, enabled ? attack_marks[(int) draw_attacks[i].type] : null, draw_attacks[i], false, c.attacker);
						}

						// The victim's row reuses the same variables for the lower half of the
						// layout.
						draw_attacks = c.victim_attacks_left;
						// The victim may choose when both sides choose at once, or when it is not
						// the attacker's turn and the victim is human.
						enabled = (!input_mode_recover) && ((c.simultaneous_input) || ((!c.attacker_input) && (Match.IsHumanPlayer(c.victim))));

						icol = Color.White;
						icol.A = dialog_color.A;

						game.DrawIconToRegion(scr, c.victim.Icon, "BottomPicture", icol, AlignFlags.FillKeepRatio);
						game.DrawIconToRectangle(game.match.combat.victim.BigIcon, victim_rc, dialog_color, AlignFlags.FillKeepRatio, SpriteEffect.NormalClipped, victim_rot);
						game.DrawTextToRegion(scr, c.victim.Name, "BottomName", game.game_font, text_scale, text_scale, enabled ? text_color : text_color_grey, AlignFlags.HCenter | AlignFlags.VCenter);

						for (int i = 0; i < draw_attacks.Count; i++)
						{
							var rg = scr.GetRegion(string.Format("BottomAttack{0}", i));
							var dest_rect = rg.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);

							// Victim cards pass flip true so they are drawn mirrored, unlike the
							// attacker's top row.
							DrawCard(dest_rect, icol, number_col, enabled ? attack_marks[(int) draw_attacks[i].type] : null, draw_attacks[i], true, c.victim);
						}

						// Waves go last so they cover the lower part of the bobbing ships.
						draw_waves();

						break;
					}

					// The three fight states share one animation driven by the time since
					// last_fight_start.
					case Combat.State.Fight:
					case Combat.State.FightAnimation:
					case Combat.State.WaitAfterFight:
					{
						// Background pyramid and unchosen cards fade out at 0.3 per second: 1
						// second in gives 0.7, an alpha of 178, and they are gone after about 3.3
						// seconds.
						byte blend_bg_icons = (byte) (255.0f * Math.Max(0, 1.0f - 0.3f * (float) (game.match.t - game.match.combat.last_fight_start)));

						game.DrawIconToRegion(scr, "pyramid", "pyramid", new Color((byte)255, (byte)255, (byte)255, blend_bg_icons), AlignFlags.FillKeepRatio);

						Vector2 offset_top = new Vector2(0, 0);
						Vector2 offset_bottom = new Vector2(0, 0);

						float anim_blend;

						// anim_blend controls the losing card's fade: full during Fight, zero in
						// WaitAfterFight, and in FightAnimation held for one second and then
						// ramped down to zero over the next second.
						if (c.state == Combat.State.Fight)
						{
							anim_blend = 1;
						}
						else if (c.state == Combat.State.WaitAfterFight)
						{
							anim_blend = 0;
						}
						else
						{
							// For FightAnimation, 1.25 seconds after the state change gives 1 −
							// 0.25 = 0.75.
							double blend_t = (game.match.t - c.state_change_t);
							if (blend_t < 1)
								anim_blend = 1;
							else if (blend_t > 2)
								anim_blend = 0;
							else
								anim_blend = (float) (1.0 - (blend_t - 1.0) / 1.0);
						}

						// z starts as seconds since the fight began and is turned into the swing
						// phase below.
						double z = game.match.t - game.match.combat.last_fight_start;

						// Parameters:
						double swing_dist = 30;
						// During the first 0.8 seconds the chosen cards fly to the centre while
						// the ships hold still.
						double card_fly_time = 0.8d;
						double swing_time = 3;

						var card_fly = 0.0f;

						// While the cards are in flight, card_fly runs from 0 to 1 and z stays 0;
						// after that z counts from the end of the flight and card_fly stays 1.
						if (z <= card_fly_time)
						{
							card_fly = (float) (z / card_fly_time);
							z = 0;
						}
						else
						{
							z -= card_fly_time;
							card_fly = 1;
						}

						// The swing lasts 3 seconds after the flight and is capped at 1, so
						// sin(zπ) moves the ships apart and back once: at z 0.5 the attacker is 30
						// pixels left and the victim 30 pixels right.
						z /= swing_time;
						z = Math.Min(z, 1);

						offset_top.X -= (float) (swing_dist * Math.Sin(z * Math.PI));
						offset_bottom.X += (float) (swing_dist * Math.Sin(z * Math.PI));

						// The surge uses only the second half of the swing: zq runs 0..1 there, so
						// the losing ship dips by up to 35 pixels, reaching the full dip at z
						// 0.75.
						const float part = 0.5f;

						// The dip is applied to the side that lost, the victim's ship when the
						// attacker won and the attacker's ship otherwise.
						bool attacker_is_result_winner = c.last_fight_result == Combat.FightResult.AttackerWon;
                        float surge_offset = 0;
                        if (z > part)
                        {
	                        double zq = (z - part) * 2;
                            surge_offset = (float)Math.Sin(zq * Math.PI) * 35;
                        }

                        if (attacker_is_result_winner)
							offset_bottom.Y += surge_offset;
						else
							offset_top.Y += surge_offset;

						// Swing and dip are added on top of the bob already in the rectangles.
						attacker_rc.X += offset_top.X;
						attacker_rc.Y += offset_top.Y;
						
						// In the fight layout both names use the normal text colour, because
						// neither side is choosing.
						game.DrawIconToRegion(scr, c.attacker.Icon, "TopPicture", Color.White, AlignFlags.FillKeepRatio | AlignFlags.HMirror);
						game.DrawIconToRectangle(game.match.combat.attacker.BigIcon, attacker_rc, Color.White, AlignFlags.FillKeepRatio | AlignFlags.HMirror, SpriteEffect.NormalClipped, attacker_rot);
						
						game.DrawTextToRegion(scr, c.attacker.Name, "TopName", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter);

						victim_rc.X += offset_bottom.X;
						victim_rc.Y += offset_bottom.Y;

						game.DrawIconToRegion(scr, c.victim.Icon, "BottomPicture", Color.White, AlignFlags.FillKeepRatio);
						game.DrawIconToRectangle(game.match.combat.victim.BigIcon, victim_rc, Color.White, AlignFlags.FillKeepRatio, SpriteEffect.NormalClipped, victim_rot);
						
						game.DrawTextToRegion(scr, c.victim.Name, "BottomName", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter);

						bool show = true;
						
						Color icol = show ? Color.White : Color.Gray;
						icol.A = Math.Min(dialog_color.A, blend_bg_icons);

						Color number_col = new Color(card_number_color.R, card_number_color.G, card_number_color.B, Math.Min(dialog_color.A, blend_bg_icons));

						// Records the slot of the chosen card, which is left out of the row so
						// that card can fly from there; it stays an empty rectangle if the index
						// matches no card.
						FRectangle attacker_chosen_rect = new FRectangle(0, 0, 0, 0);

						List<Attack> draw_attacks = c.draw_attacker_attacks_left;
						if (draw_attacks != null)
						{
							for (int i = 0; i < draw_attacks.Count; i++)
							{
								var rg = scr.GetRegion(string.Format("TopAttack{0}", i));
								var dest_rect = rg.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);

								if (i != (c.draw_attacker_chosen_attack_index))
									DrawCard(dest_rect, icol, number_col, null, draw_attacks[i], false, c.attacker);
								else
									attacker_chosen_rect = dest_rect;
							}
						}

						show = true;

						icol = show ? Color.White : Color.Gray;
						icol.A = Math.Min(dialog_color.A, blend_bg_icons);

						FRectangle victim_chosen_rect = new FRectangle(0, 0, 0, 0);

						// The victim's row works the same way, using the victim's snapshot and
						// chosen index.
						draw_attacks = c.draw_victim_attacks_left;
						if (draw_attacks != null)
						{
							for (int i = 0; i < draw_attacks.Count; i++)
							{
								var rg = scr.GetRegion(string.Format("BottomAttack{0}", i));
								var dest_rect = rg.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);

								if (i != (c.draw_victim_chosen_attack_index))
									DrawCard(dest_rect, icol, number_col, null, draw_attacks[i], true, c.victim);
								else
									victim_chosen_rect = dest_rect;
							}
						}

						// Waves are drawn after the rows but before the chosen cards, so the
						// flying cards stay on top.
						draw_waves();

						// Eases the flight with the cubic Smooth curve, so the cards start and
						// stop gently.
						card_fly = Smooth(card_fly, 3f);

						// Draw chosen cards

						if (c.draw_attacker_chosen_attack != null)
						{
							// Only the losing card fades with anim_blend; the winning card stays
							// fully opaque.
							float anim_blend_2 = (c.last_fight_result == Combat.FightResult.VictimWon) ? anim_blend : 1;

							var rg = scr.GetRegion("AttackerCard");
							var cards_final_dest_rect = rg.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);

							var attacker_col = new Color(1.0f, 1.0f, 1.0f, anim_blend_2);
							// Moves the card from its slot toward the AttackerCard region as
							// card_fly goes from 0 to 1.
							FRectangle dest_rect_attacker = attacker_chosen_rect.Lerp(cards_final_dest_rect, card_fly);
							
							number_col = new Color(card_number_color.R, card_number_color.G, card_number_color.B, (byte) (anim_blend_2 * 255));

							Attack attacker_attack = c.draw_attacker_chosen_attack;

							// Once the attacker's card has arrived and the victim won, it is drawn
							// with the vanishing effect; before that, or if it won, as a plain
							// card.
							if (c.last_fight_result == Combat.FightResult.VictimWon && card_fly >= 1)
								DrawVanishingCard(dest_rect_attacker, attacker_col, number_col, null, attacker_attack, false);
							else
								DrawCard(dest_rect_attacker, attacker_col, card_number_color, null, attacker_attack, false, null);
						}

						// Mirror of the attacker's block; this card vanishes when the attacker
						// won.
						if (c.draw_victim_chosen_attack != null)
						{
							float anim_blend_2 = (c.last_fight_result == Combat.FightResult.AttackerWon) ? anim_blend : 1;
							var rg = scr.GetRegion("VictimCard");
							var cards_final_dest_rect = rg.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);
							
							var victim_col = new Color(1.0f, 1.0f, 1.0f, anim_blend_2);
							FRectangle dest_rect_victim = victim_chosen_rect.Lerp(cards_final_dest_rect, card_fly);

							number_col = new Color(card_number_color.R, card_number_color.G, card_number_color.B, (byte) (anim_blend_2 * 255));

							Attack victim_attack = c.draw_victim_chosen_attack;

							// The victim card passes flip true, so it vanishes mirrored like its
							// row.
							if (c.last_fight_result == Combat.FightResult.AttackerWon && card_fly >= 1)
								DrawVanishingCard(dest_rect_victim, victim_col, number_col, null, victim_attack, true);
							else
								DrawCard(dest_rect_victim, victim_col, card_number_color, null, victim_attack, true, null);
						}

						break;
					}
				}
			}
			
			// Closes the batch opened at the start of the dialog.
			game.SpriteEnd();
		}

		/// <summary>
		/// Ease-in-out made of two power curves that meet at 0.5. With smooth 3, t 0.25 gives 0.5³
		/// × 0.5 = 0.0625, t 0.75 gives 1 − 0.0625 = 0.9375, and t 0.5 gives exactly 0.5.
		/// </summary>
		private float Smooth(float t, float smooth)
		{
			// The lower half scales t to 0..1, raises it to the power and halves it; the upper
			// half mirrors that around 1.
			if (t <= 0.5f)
				return (float) Math.Pow((2f * t), smooth) * 0.5f;
			return 1.0f - (float) Math.Pow((2f * (1f - t)), smooth) * 0.5f;
		}

		/// <summary>
		/// Update calls this every frame, so the name check keeps an already-playing cue from
		/// restarting; a change stops the old cue with its authored ending and starts the new one.
		/// </summary>
		private void SetActiveMusic(string m)
		{
			// The match is against the name, not the cue, so a cue that has finished on its own is
			// not restarted while the name stays the same.
			if (cur_music == m)
				return;

			if (cur_music_cue != null)
			{
				cur_music_cue.Stop(AudioStopOptions.AsAuthored);
			}

			// The cue is fetched fresh each time, because a stopped cue is not played again here.
			cur_music_cue = game.GetMusicCue(m);
			cur_music = m;

			cur_music_cue.Play();
		}

		/// <summary>
		/// Stops the current cue and forgets its name, so the next SetActiveMusic call starts a cue
		/// even for the same name.
		/// </summary>
		private void StopMusic()
		{
			if (cur_music_cue != null)
			{
				cur_music_cue.Stop(AudioStopOptions.AsAuthored);
				cur_music_cue = null;
			}

			// Clearing the name runs even when no cue was playing.
			cur_music = "";
		}

		/// <summary>
		/// Level width in pixels, counting the border on both sides: a 20-tile map with a 1-tile
		/// border is 22 × 128 = 2816.
		/// </summary>
		public int LevelW
		{
			get
			{
				Match match = game.match;				
				return (match.MapBorder * 2 + match.MapWidth) * 128;
			}
		}

		/// <summary>
		/// Level height in pixels, computed the same way as LevelW from MapHeight.
		/// </summary>
		public int LevelH
		{
			get
			{
				Match match = game.match;
				return (match.MapBorder * 2 + match.MapHeight) * 128;
			}
		}

		/// <summary>
		/// Copies the current viewport, changes only its position and size, sets it, and returns
		/// the old one for the caller to restore.
		/// </summary>
		private Viewport SetupGameViewport(int scr_x, int scr_y, int scr_w, int scr_h)
		{
			GraphicsDevice device = game.GraphicsDevice;
			Viewport oldvp = device.Viewport;

			Viewport vp = oldvp;
			vp.X = scr_x;
			vp.Y = scr_y;
			vp.Width = scr_w;
			vp.Height = scr_h;

			device.Viewport = vp;
			
			// Callers put this back with device.Viewport once their layer is drawn.
			return oldvp;
		}

		/// <summary>
		/// Debug layer that shades each inner tile by the good's price for its distance to that
		/// good's centre tile and paints border tiles yellow.
		/// </summary>
		protected void RenderResources(MatchGood resource)
		{
			GraphicsDevice device = game.GraphicsDevice;

			SpriteBatch sb = game.spriteBatch;
			AtgFont font = game.game_font;
			Match match = game.match;

			int scr_x, scr_y, scr_w, scr_h;
			GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);

			Viewport oldvp = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

			int vx = (int) view_x;
			int vy = (int) view_y;

			// Visible tile range with one extra tile past the right and bottom edges: vx 300 and
			// width 1535 give tiles 2 to 14, covering pixel 1835 in tile 14.
			int scr_left = vx / 128;
			// The added 128 makes the exclusive upper bound include the partly visible last tile.
			int scr_right = (vx + scr_w + 128) / 128;

			int scr_top = vy / 128;
			int scr_bottom = (vy + scr_h + 128) / 128;

			FRectangle src = new FRectangle(0, 0, 128, 128);

			Map map = game.match.Map;
			MapPathPoint ctile;
			switch (resource)
			{
				case MatchGood.Tea:
					ctile = map.TeaCenter;
					break;

				case MatchGood.Fruit:
					ctile = map.FruitCenter;
					break;

				case MatchGood.Spice:
					ctile = map.SpiceCenter;
					break;

				default:
					throw new InvalidProgramException();
			}

			for (int y = scr_top; y < scr_bottom; y++)
			{
				// Screen Y of the tile: viewport origin plus the tile's level pixel minus the
				// scroll.
				src.Y = scr_y + y * 128 - vy;

				for (int x = scr_left; x < scr_right; x++)
				{
					// Screen X of the tile, worked out the same way as the row's Y.
					src.X = scr_x + x * 128 - vx;

					// Column 0, row 0 and everything past MapWidth or MapHeight + 1 count as
					// border.
					bool map_border_column = (x == 0) || (x >= match.MapWidth + 1);
					bool map_border_row = (y == 0) || (y >= match.MapHeight + 1);
					
					if (map_border_column || map_border_row)
					{
						game.SpriteDraw(tex_white, src, Color.Yellow);
					}
					else
					{
						// Grey step per price unit, using integer division: MaxPrice 10 gives 25,
						// so prices 0..9 map to greys 0..225.
						uint inc = 255 / (uint) Global.Settings.MaxPrice;

						int price_range = Global.Settings.PriceRange;
						int max_price = Global.Settings.MaxPrice - 1;

						// Tile coordinates lose the border before the distance is measured, since
						// the centre tile is in inner-map coordinates.
						int price = map.PriceByDistance(map.Distance(x - match.MapBorder, y - match.MapBorder, ctile.x, ctile.y), price_range, max_price);
						byte color = (byte) ((inc * price));

						game.SpriteDraw(tex_white, src, new Color(color, color, color, (byte) 255));
					}
				}
			}

			device.Viewport = oldvp;
		}

		/// <summary>
		/// Debug layer colouring tiles by attributes: fuchsia corners, firebrick edges, and inner
		/// tiles mixing red for obstacles, green for ports and blue for players, so an obstacle
		/// port shows as yellow.
		/// </summary>
		protected void RenderDebugMap()
		{
			GraphicsDevice device = game.GraphicsDevice;

			SpriteBatch sb = game.spriteBatch;
			AtgFont font = game.game_font;
			Match match = game.match;

			int scr_x, scr_y, scr_w, scr_h;
			GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);

			Viewport oldvp = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);
			
			int vx = (int) view_x;
			int vy = (int) view_y;

			int scr_left = vx / 128;
			int scr_right = (vx + scr_w + 128) / 128;

			int scr_top = vy / 128;
			int scr_bottom = (vy + scr_h + 128) / 128;

			FRectangle src = new FRectangle(0, 0, 128, 128);

			for (int y = scr_top; y < scr_bottom; y++)
			{
				src.Y = scr_y + y * 128 - vy;

				for (int x = scr_left; x < scr_right; x++)
				{
					Vector3 col;
					// Left column: corner rows get fuchsia and the rows between get firebrick.
					if (x == 0)
					{
						if (y == 0)
							col = Color.Fuchsia.ToVector3();
						else if (y == match.MapHeight + 1)
							col = Color.Fuchsia.ToVector3();
						else
							col = Color.Firebrick.ToVector3();
					}
					else if (x >= match.MapWidth + 1)
					{
						if (y == 0)
							col = Color.Fuchsia.ToVector3();
						else if (y == match.MapHeight + 1)
							col = Color.Fuchsia.ToVector3();
						else
							col = Color.Firebrick.ToVector3();
					}
					else
					{
						if (y == 0)
							col = Color.Firebrick.ToVector3();
						else if (y >= match.MapHeight + 1)
							col = Color.Firebrick.ToVector3();
						else
						{
							// Tile attributes are stored in inner-map coordinates, so the border
							// is subtracted here.
							TileAttributeFlags flags = match.TileAttributes[x - match.MapBorder, y - match.MapBorder].Flags;
							col = new Vector3();
							if ((flags & TileAttributeFlags.Obstacle) != 0)
								col += Color.Red.ToVector3();
							if ((flags & TileAttributeFlags.Port) != 0)
								col += Color.Green.ToVector3();
							if ((flags & TileAttributeFlags.Player) != 0)
								col += Color.Blue.ToVector3();
						}
					}

					// Screen X uses the same viewport-origin-plus-level-minus-scroll formula as
					// the row.
					src.X = scr_x + x * 128 - vx;

					game.SpriteDraw(tex_white, src, new Color(col));
				}
			}

			device.Viewport = oldvp;
		}

		/// <summary>
		/// Draws the first message in the match's queue as a modal dialog with one or two buttons
		/// over the dimmed map; later messages wait their turn.
		/// </summary>
		private void DrawPlayerControlMessage()
		{
			// Callers check PlayerMessages.Count first; index 0 is the message now shown.
			Match.PlayerMessage msg = game.match.PlayerMessages[0];
			
			float blend = game.GetDialogOpacity(game.match.PlayerMessageStartTime);
			Color dialog_color = new Color((byte)255, (byte)255, (byte)255, (byte) (blend * 255));
			Color text_color = game.GetFontColor((byte)(blend * 255), TextColor.Normal);

			FadeExistingGraphics(blend);

			// Big messages use their own screen layout; either way the fade runs before the screen
			// is fetched.
			Screen scr = game.GetScreen(msg.big ? "PlayerControlMessageBig" : "PlayerControlMessage");
			if (scr == null)
				return;

			game.SpriteBegin();

			// The region string passed is "ab" for two-button messages and "a" otherwise, matching
			// the cancel button drawn below.
			game.DrawScreen(game.GetVirtualScreenRectangle(), scr, (msg.button_count == 2) ? "ab" : "a", blend);

			game.DrawIconToRegion(scr, "popup_back", "InfoDialog", dialog_color, AlignFlags.FillKeepRatio);
			if (!string.IsNullOrEmpty(msg.icon))
				game.DrawIconToRegion(scr, msg.icon, "InfoDialogIcon", dialog_color, AlignFlags.FillKeepRatio);

			game.DrawButton(scr, "button_ok", "ButtonOk", dialog_color);
			if (msg.button_count > 1)
				game.DrawButton(scr, "button_cancel", "ButtonCancel", dialog_color);

			game.DrawTextToRegion(scr, msg.msg, "InfoDialogMsg", game.game_font, 2, 2, text_color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.WrapText);

			game.SpriteEnd();
		}

		/// <summary>
		/// Draws the enemy-move banner inside the batch Draw already has open, at full opacity,
		/// with the current player's icon; it does nothing without a current player.
		/// </summary>
		protected void RenderEnemyMove()
		{
			Match match = game.match;
			Player player = match.GetCurrentPlayer();

			if (player == null)
				return;

			float blend = 1.0f;
			Color dialog_color = new Color((byte)255, (byte)255, (byte)255, (byte) (blend * 255));
			Color text_color = game.GetFontColor((byte) (blend * 255), TextColor.Normal);
			
			Screen scr = game.GetScreen("PlayerControlMessage");
			if (scr == null)
				return;

			// Uses the "enemymove" variant of the same screen that player messages use.
			game.DrawScreen(game.GetVirtualScreenRectangle(), scr, "enemymove", blend);

			game.DrawIconToRegion(scr, "popup_back", "InfoDialog", dialog_color, AlignFlags.FillKeepRatio);
			game.DrawIconToRegion(scr, player.Icon, "InfoDialogIcon", dialog_color, AlignFlags.FillKeepRatio);

			game.DrawTextToRegion(scr, "Enemy move", "InfoDialogMsg", game.game_font, 2, 2, text_color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.WrapText);
		}

		/// <summary>
		/// Draws free-placed sprites such as decorations and stains, whose positions are in level
		/// pixels, skipping those wholly off screen.
		/// </summary>
		protected void RenderGraphicObjects(List<GraphicObject> glist)
		{
			GraphicsDevice device = game.GraphicsDevice;

			SpriteBatch sb = game.spriteBatch;
			AtgFont font = game.game_font;
			Match match = game.match;

			int scr_x, scr_y, scr_w, scr_h;
			GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);

			Viewport oldvp = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

			int vx = (int) view_x;
			int vy = (int) view_y;

			FRectangle dest_r = new FRectangle();

			foreach (var d in glist)
			{
				dest_r.X = d.X - vx;
				dest_r.Y = d.Y - vy;
				dest_r.Width = d.W;
				dest_r.Height = d.H;
				// An object ending left of or above the viewport is skipped: X −200 with width 150
				// ends at −50.
				if (dest_r.X + dest_r.Width < 0 || dest_r.Y + dest_r.Height < 0)
					continue;
				// An object starting past the right or bottom edge of the viewport is skipped as
				// well.
				if (dest_r.X > scr_w || dest_r.Y > scr_h)
					continue;

				// Only after culling is the viewport origin added, since the tests above are
				// relative to the viewport.
				dest_r.X += scr_x;
				dest_r.Y += scr_y;

				// The icon's sub-rectangle within its texture is recomputed for every object.
				Icon ic = game.GetIcon(d.Icon);

				game.SpriteDraw(ic.TextureHandle, dest_r, ic.ComputeFRectangle(ic.TextureHandle.Width, ic.TextureHandle.Height), d.Color, d.Effect, d.Rotation);
			}

			device.Viewport = oldvp;
		}

		/// <summary>
		/// Fog pass that draws one 256-pixel mask, centred on its tile, over every visible tile the
		/// player has not revealed; tiles outside the visibility bitmap stay clear.
		/// </summary>
		protected void RenderClouds(double t, HumanPlayer p)
		{
			if (p == null)
				return;

			if (DebugDisableFog)
				return;

			GraphicsDevice device = game.GraphicsDevice;

			SpriteBatch sb = game.spriteBatch;
			AtgFont font = game.game_font;
			Match match = game.match;

			int scr_x, scr_y, scr_w, scr_h;
			GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);

			Viewport oldvp = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

			int vx = (int) view_x;
			int vy = (int) view_y;

			int scr_left = vx / 128;
			int scr_right = (vx + scr_w + 128) / 128;

			int scr_top = vy / 128;
			int scr_bottom = (vy + scr_h + 128) / 128;

			FRectangle src = new FRectangle(0, 0, 128, 128);

			// Opacity per visible tile, indexed relative to the top-left visible tile; entries
			// stay 0, meaning no cloud, unless a hidden tile sets 255.
			byte [,] cloud_opacity = new byte[scr_right - scr_left, scr_bottom - scr_top];
			for (int y = scr_top; y < scr_bottom; y++)
			{
				for (int x = scr_left; x < scr_right; x++)
				{
					// The bounds check keeps tiles beyond the bitmap from being read; they keep
					// opacity 0.
					if ((x < p.VisibleBitmap.GetLength(0)) && (y < p.VisibleBitmap.GetLength(1)))
					{
						if (!p.VisibleBitmap[x, y])
							cloud_opacity[x - scr_left, y - scr_top] = 255;
					}
				}
			}

			// The mask is twice the tile size, so neighbouring masks overlap and soften the fog
			// edge.
			src.Width = 256;
			src.Height = 256;
			Color clr = new Color(255, 255, 255, 0);

			for (int y = scr_top; y < scr_bottom; y++)
			{
				// Shifting by 64 pixels centres the 256-pixel mask on the 128-pixel tile.
				src.Y = scr_y + y * 128 - vy - 64;

				for (int x = scr_left; x < scr_right; x++)
				{
					src.X = scr_x + x * 128 - vx - 64;

					byte op = cloud_opacity[x - scr_left, y - scr_top];
					if (op > 0)
					{
						clr.A = op;
						game.SpriteDraw(map_cloud_mask, src, clr);
					}
				}
			}

			device.Viewport = oldvp;
		}

		/// <summary>
		/// Animated fog: hidden tiles get a fixed cluster of drifting cloud sprites, and revealed
		/// tiles that still carry a movement record fade their clouds out while pushing them in the
		/// reveal direction.
		/// </summary>
		protected void RenderNewClouds(double t, HumanPlayer p)
		{
			if (DebugDisableFog)
				return;

			GraphicsDevice device = game.GraphicsDevice;

			SpriteBatch sb = game.spriteBatch;
			AtgFont font = game.game_font;
			Match match = game.match;

			int scr_x, scr_y, scr_w, scr_h;
			GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);

			Viewport oldvp = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

			int vx = (int) view_x;
			int vy = (int) view_y;

			int scr_left = vx / 128;
			// Extra tiles to the right, below and one row above, clamped at 0, so clouds belonging
			// to tiles just outside the view still reach into it.
			int scr_right = (vx + scr_w + 256) / 128;

			// The upper bound is clamped at 0 because row −1 would index outside the visibility
			// bitmap.
			int scr_top = Math.Max(0, vy / 128 - 1);
			int scr_bottom = (vy + scr_h + 256) / 128;

			FRectangle src = new FRectangle(0, 0, 128, 128);

			// Eight cloud variants, named cloud0 to cloud7, with their source rectangles worked
			// out once per call.
			Texture2D [] clouds = new Texture2D[8];
			FRectangle [] clouds_src = new FRectangle[8];
			for (int i = 0; i < 8; i++)
			{
				var ic = game.GetIcon("cloud" + i);
				var ct = ic.TextureHandle;

				clouds_src[i] = ic.ComputeFRectangle(ct.Width, ct.Height);
				clouds[i] = ct;
			}

			// Tiles at or past the bordered map size are always fogged; the test sits before the
			// bitmap index in the condition, so short-circuiting keeps those indices from being
			// read.
			int sx_max = match.Map.Width + match.MapBorder * 2;
			int sy_max = match.Map.Height + match.MapBorder * 2;
			
            float phase_y = Global.Settings.FogPhaseY;
			// Settings give the wave amplitudes in tiles, scaled here to pixels.
			float ampl_y = Global.Settings.FogAmplitudeY * 128;
			float phase_x = Global.Settings.FogPhaseX;
			float ampl_x = Global.Settings.FogAmplitudeX * 128;

			float speed_base = Global.Settings.FogSpeedBase;
			float speed_mul = Global.Settings.FogSpeedMul;
			float spd_fade_time = Global.Settings.FogFadeTime;

			// Shared phase for all clouds, advancing half a radian per second of match time.
			float an = (float) (game.match.t * 0.5);

			int fog_density = Global.Settings.FogDensity;

			src.Width = 128;
			src.Height = 128;

			Color white = new Color(255, 255, 255, 0);
			
			for (int y = scr_top; y < scr_bottom; y++)
			{
				float dest_y = scr_y + y * 128 - vy - src.Width / 2;

				for (int x = scr_left; x < scr_right; x++)
				{
					float dest_x = scr_x + x * 128 - vx - src.Height / 2;

					// Seeding with the tile coordinates gives each tile the same cloud layout
					// every frame, so only the wave terms move the clouds; tile (2, 1) always uses
					// seed 154 + 43453 = 43607.
					var rnd = new Random(x * 77 + y * 43453);

					// The order of the condition matters: a null player or an off-map tile is
					// fogged before VisibleBitmap is indexed.
					if (x >= sx_max || y >= sy_max || p == null || !p.VisibleBitmap[x, y])
					{
						for (int iter = 0; iter < fog_density; iter++)
						{
							// A fraction phase_y of a tile's clouds sway vertically; the draw
							// below phase_y is rescaled to 0..1 and picks that cloud's phase, so
							// phase_y 0.5 and a draw of 0.3 give a phase of 1.2π.
							float sin_x = (float) rnd.NextDouble();
							float wave_y;
							if (sin_x < phase_y)
							{
								sin_x *= (1 / phase_y);
								wave_y = (float) (Math.Sin(sin_x * Math.PI * 2 + an) * ampl_y);
							}
							else
								wave_y = 0;
						
							sin_x = (float) rnd.NextDouble();
							float wave_x;
							if (sin_x < phase_x)
							{
								sin_x *= (1 / phase_x);
								wave_x = (float) (Math.Sin(sin_x * Math.PI * 2 + an) * ampl_x);
							}
							else
								wave_x = 0;
						
							// The random draws come in the same order as in the fading branch
							// below, so a freshly revealed tile fades out the very clouds it
							// showed while hidden; changing the order in one branch makes the
							// clouds jump.
							int ct = rnd.Next(8);							

							src.X = wave_x + dest_x + (float) (128 * rnd.NextDouble());
							src.Y = wave_y + dest_y + (float) (128 * rnd.NextDouble());

							game.SpriteDraw(clouds[ct], src, clouds_src[ct], Color.White);
						}
					}
					else
					{
						// A movement record marks a tile revealed recently, with the time and the
						// direction the fog is pushed.
						var bmv = p.VisibleBitmapMovement[x, y];
						if (bmv != null)
						{
							// Tile currently fading

							float tile_t = (float) (game.match.t - bmv.t);

							// Fade progress is the elapsed time over FogFadeTime: with 2 seconds,
							// 0.5 seconds in gives 0.25, an alpha of about 191, and a push of a
							// quarter of the full drift.
							if (tile_t < spd_fade_time)
							{
								tile_t /= spd_fade_time;
								tile_t = Math.Max(0.0f, tile_t);
								tile_t = Math.Min(1.0f, tile_t);
								// Alpha falls from 255 to 0 as the fade runs.
								Color col_faded = new Color((byte)255, (byte)255, (byte)255, (byte) ((1.0f - tile_t) * 255));

								for (int iter = 0; iter < fog_density; iter++)
								{
									float sin_x = (float) rnd.NextDouble();
									float wave_y;
									if (sin_x < phase_y)
									{
										sin_x *= (1 / phase_y);
										wave_y = (float) (Math.Sin(sin_x * Math.PI * 2 + an) * ampl_y);
									}
									else
										wave_y = 0;
						
									sin_x = (float) rnd.NextDouble();
									float wave_x;
									if (sin_x < phase_x)
									{
										sin_x *= (1 / phase_x);
										wave_x = (float) (Math.Sin(sin_x * Math.PI * 2 + an) * ampl_x);
									}
									else
										wave_x = 0;

									// Each later layer drifts faster by speed_mul, so the clouds
									// spread apart as they leave.
									float cloud_speed = speed_base + iter * speed_mul;
									
									int ct = rnd.Next(8);
									src.X = wave_x + dest_x + (float) (128 * rnd.NextDouble()) + tile_t * bmv.dx * cloud_speed;
									src.Y = wave_y + dest_y + (float) (128 * rnd.NextDouble()) + tile_t * bmv.dy * cloud_speed;

									game.SpriteDraw(clouds[ct], src, clouds_src[ct], col_faded);
								}
							}
							else
								p.VisibleBitmapMovement[x, y] = null;
						}
					}
				}
			}
			
			device.Viewport = oldvp;
		}

		/// <summary>
		/// Draws animated map tiles; each animation picks its sub-tile for the current match time,
		/// writes it into the icon's tile fields and then draws the icon.
		/// </summary>
		protected void RenderAnimatedTiles()
		{
			GraphicsDevice device = game.GraphicsDevice;

			SpriteBatch sb = game.spriteBatch;
			AtgFont font = game.game_font;
			Match match = game.match;

			int scr_x, scr_y, scr_w, scr_h;
			GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);

			Viewport oldvp = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

			int vx = (int) view_x;
			int vy = (int) view_y;

			int scr_left = vx / 128;
			int scr_right = (vx + scr_w + 128) / 128;

			int scr_top = vy / 128;
			int scr_bottom = (vy + scr_h + 128) / 128;

			FRectangle dest_r = new FRectangle();
			dest_r.Width = dest_r.Height = 128;

			// Animation positions are in inner-map tiles, so the border is added before converting
			// to pixels.
			foreach (var ani in match.Map.TileAnimations)
			{
				dest_r.X = scr_x + (ani.X + match.MapBorder) * 128 - vx;
				dest_r.Y = scr_y + (ani.Y + match.MapBorder) * 128 - vy;
				
				Icon ic = game.GetIcon(ani.Icon);
				// The chosen frame is written into the icon's TextureTileX/Y fields, which
				// DrawIcon reads on the next line.
				ani.GetSubTile(game.match.t, ic, out ic.TextureTileX, out ic.TextureTileY);

				game.DrawIcon(ic, dest_r, Color.White, SpriteEffect.Normal);
			}

			device.Viewport = oldvp;
		}

		/// <summary>
		/// Draws island art, which overhangs its tile mask by half a tile on each side.
		/// </summary>
		protected void RenderIslands()
		{
			GraphicsDevice device = game.GraphicsDevice;

			SpriteBatch sb = game.spriteBatch;
			AtgFont font = game.game_font;
			Match match = game.match;

			int scr_x, scr_y, scr_w, scr_h;
			GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);

			Viewport oldvp = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

			int vx = (int) view_x;
			int vy = (int) view_y;

			FRectangle dest_r = new FRectangle();

			foreach (var island in match.Map.Islands)
			{
				// Starting 64 pixels up and left, with the mask size plus one tile, centres the
				// art on the mask: a 3 × 2 mask becomes 512 × 384 pixels.
				dest_r.X = scr_x + (island.X + match.MapBorder) * 128 - vx - 64;
				dest_r.Y = scr_y + (island.Y + match.MapBorder) * 128 - vy - 64;
				
				// Width and height come from the island mask in tiles plus one.
				dest_r.Width = (island.Mask.Width + 1) * 128;
				dest_r.Height = (island.Mask.Height + 1) * 128;

				game.DrawIcon(island.Icon, dest_r, Color.White, SpriteEffect.Normal);
 			}

			device.Viewport = oldvp;
		}

		/// <summary>
		/// Draws the map background: paper sheets, the border frame of corner and edge tiles, and
		/// ruler numbers on the border tiles now in view.
		/// </summary>
		protected void RenderMap()
		{
			GraphicsDevice device = game.GraphicsDevice;

			SpriteBatch sb = game.spriteBatch;
			AtgFont font = game.game_font;
			Match match = game.match;

			int scr_x, scr_y, scr_w, scr_h;
			GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);

			Viewport oldvp = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);
			
			int vx = (int) view_x;
			int vy = (int) view_y;

			int scr_left = vx / 128;
			int scr_right = (vx + scr_w + 128) / 128;

			int scr_top = vy / 128;
			int scr_bottom = (vy + scr_h + 128) / 128;

			FRectangle src = new FRectangle(0, 0, 128, 128);
			
			// Paper
			for (int paper_y = 0; paper_y < 4; paper_y++)
			{
				for (int paper_x = 0; paper_x < 3; paper_x++)
				{
					// Twelve 2048 × 1024 sheets in 3 columns and 4 rows, starting one tile above
					// and left of the inner map origin, cover 6144 × 4096 pixels.
					src.X = scr_x + match.MapBorder * 128 - vx + 2048 * paper_x - 128;
					src.Y = scr_y + match.MapBorder * 128 - vy + 1024 * paper_y - 128;
					src.Width = 2048;
					src.Height = 1024;

					game.DrawIcon("big_paper", src, Color.White, SpriteEffect.Normal);
				}
			}

			src = new FRectangle(0, 0, 128, 128);

			// Border tiles in view are collected during the tile pass so rulers are labelled only
			// for visible tiles.
			List<int> top_marks = new List<int>();
			List<int> bottom_marks = new List<int>();
			List<int> left_marks = new List<int>();
			List<int> right_marks = new List<int>();

			// Every border texture is cut into 128-pixel source slices.
			int src_tile_size = 128;
			FRectangle tex_src = new FRectangle(0, 0, src_tile_size, src_tile_size);
			
			// Rows and columns use the same visible-range bounds as the other tile layers.
			for (int y = scr_top; y < scr_bottom; y++)
			{
				src.Y = scr_y + y * 128 - vy;
				
				for (int x = scr_left; x < scr_right; x++)
				{
					FRectangle fragment_src;
					Texture2D src_tex;
					
					// Column 0 holds the left frame: corners at row 0 and row MapHeight + 1, and
					// left-edge slices between them.
					if (x == 0)
					{
						if (y == 0)
						{
							src_tex = map_corners[0];
							tex_src.X = 0;
							tex_src.Y = 0;
						}
						else if (y == match.MapHeight + 1)
						{
							src_tex = map_corners[2];
							tex_src.X = 0;
							tex_src.Y = 0;
						}
						else
						{
							src_tex = map_borders[0];
							// Edge slices alternate between two 128-pixel rows of the texture: row
							// 1 uses the first slice, row 2 the second, and so on.
							int alt = (y - 1) & 1;
							tex_src.X = 0;
							tex_src.Y = (alt == 1) ? src_tile_size : 0;

							left_marks.Add(y);
						}
						
						fragment_src = tex_src;
					}
					else if (x >= match.MapWidth + 1)
					{
						if (y == 0)
						{
							src_tex = map_corners[1];
							tex_src.X = 0;
							tex_src.Y = 0;
						}
						else if (y == match.MapHeight + 1)
						{
							src_tex = map_corners[3];
							tex_src.X = 0;
							tex_src.Y = 0;
						}
						else
						{
							src_tex = map_borders[2];
							int alt = (y - 1) & 1;
							// The right edge takes the second column of its texture, the left edge
							// the first.
							tex_src.X = src_tile_size;
							tex_src.Y = (alt == 1) ? src_tile_size : 0;

							right_marks.Add(y);
						}
						
						fragment_src = tex_src;
					}
					else if (y == 0)
					{
						src_tex = map_borders[1];
						int alt = (x - 1) & 1;
						tex_src.X = (alt == 1) ? src_tile_size : 0;
						tex_src.Y = 0;
						fragment_src = tex_src;
						
						top_marks.Add(x);
					}
					else if (y >= match.MapHeight + 1)
					{
						src_tex = map_borders[3];
						int alt = (x - 1) & 1;
						tex_src.X = (alt == 1) ? src_tile_size : 0;
						// Top edge slices come from the texture's first row and bottom edge slices
						// from its second row.
						tex_src.Y = src_tile_size;
						fragment_src = tex_src;
						
						bottom_marks.Add(x);
					}
					else
						continue;

					// Only border tiles reach this point; inner tiles were skipped so the paper
					// shows through.
					src.X = scr_x + x * 128 - vx;

					// SpriteDraw takes source rectangles as fractions of the texture, so pixels
					// are divided by the texture size: X 128 on a 256-wide texture becomes 0.5.
					float sx = 1.0f / src_tex.Width;
					float sy = 1.0f / src_tex.Height;

					fragment_src.X *= sx;
					fragment_src.Width *= sx;
					fragment_src.Y *= sy;
					fragment_src.Height *= sy;

					game.SpriteDraw(src_tex, src, fragment_src, Color.White);
				}
			}
			
			// Ruler numbers use their own font colour and font.
			Color ruler_fc = game.GetFontColor(TextColor.Ruler);
			FRectangle ruler_dest_rc = new FRectangle(0, 0, 0, 0);
			
			// Each number is the tile index times 10, centred in its border tile and nudged 20
			// pixels toward the map; column 3 shows 30.
			foreach (var a in top_marks)
			{
				uint k = (uint) a;
				// The label sits 64 pixels in, at the tile centre.
				ruler_dest_rc.X = scr_x + 128 * k + 64 - vx;
				ruler_dest_rc.Y = scr_y + 64 - vy + 20;
				
				game.DrawTextToRectangle((k * 10).ToString(), ruler_dest_rc, game.ruler_font, 0, 0, ruler_fc, AlignFlags.HCenter | AlignFlags.VCenter, 1.0f);
			}

			foreach (var a in bottom_marks)
			{
				uint k = (uint) a;
				ruler_dest_rc.X = scr_x + 128 * k + 64 - vx;
				// Bottom labels sit in tile row MapBorder + MapHeight, nudged up by 10 pixels.
				ruler_dest_rc.Y = scr_y + 128 * (match.MapBorder + match.MapHeight) + 64 - vy - 10;
				
				game.DrawTextToRectangle((k * 10).ToString(), ruler_dest_rc, game.ruler_font, 0, 0, ruler_fc, AlignFlags.HCenter | AlignFlags.VCenter, 1.0f);
			}

			foreach (var a in left_marks)
			{
				uint k = (uint) a;
				ruler_dest_rc.Y = scr_y + 128 * k + 64 - vy;
				ruler_dest_rc.X = scr_x + 64 - vx + 20;
				
				game.DrawTextToRectangle((k * 10).ToString(), ruler_dest_rc, game.ruler_font, 0, 0, ruler_fc, AlignFlags.HCenter | AlignFlags.VCenter, 1.0f);
			}

			foreach (var a in right_marks)
			{
				uint k = (uint) a;
				ruler_dest_rc.Y = scr_y + 128 * k + 64 - vy;
				// Right labels sit in tile column MapBorder + MapWidth, nudged left by 20 pixels.
				ruler_dest_rc.X = scr_x + 128 * (match.MapBorder + match.MapWidth) + 64 - vx - 20;
				
				game.DrawTextToRectangle((k * 10).ToString(), ruler_dest_rc, game.ruler_font, 0, 0, ruler_fc, AlignFlags.HCenter | AlignFlags.VCenter, 1.0f);
			}

			device.Viewport = oldvp;
		}

		/// <summary>
		/// Draws the ports the player can see, in two passes set by the flags: icons before the
		/// ships, and names and prices after them; ports on hidden tiles are skipped unless fog is
		/// disabled.
		/// </summary>
		protected void RenderPorts(HumanPlayer p, bool show_icon, bool show_info)
		{
			if (p == null)
				return;

			GraphicsDevice device = game.GraphicsDevice;

			SpriteBatch sb = game.spriteBatch;
			AtgFont font = game.game_font;
			Match match = game.match;

			int scr_x, scr_y, scr_w, scr_h;
			GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);

			Viewport oldvp = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);
			
			int vx = (int) view_x;
			int vy = (int) view_y;

			int scr_left = vx / 128;
			int scr_right = (vx + scr_w + 128) / 128;

			int scr_top = vy / 128;
			int scr_bottom = (vy + scr_h + 128) / 128;

			FRectangle dest_r = new FRectangle();
			
			int offset = 2;
			Color port_font_color = game.GetFontColor(TextColor.Normal);

			// The port overlay is laid out once in the Port screen and repositioned for each port.
			Screen scr = game.GetScreen("Port");
			if (scr == null)
				return;
			
			for (int i = 0; i < match.Map.Ports.Count; i++)
			{
				Port port = match.Map.Ports[i];

				int x = match.MapBorder + port.X;
				int y = match.MapBorder + port.Y;

				// Port coordinates are in inner-map tiles; the border is added before the bitmap
				// is checked.
				if (!DebugDisableFog && p != null)
				{
					// Ports outside the bitmap's range skip the visibility test and are drawn.
					if (x < p.VisibleBitmap.GetLength(0) && y < p.VisibleBitmap.GetLength(1))
					{
						if (!p.VisibleBitmap[x, y])
						{
							// Port is not visible from HumanPlayer p
							continue;
						}
					}
				}

				// Screen position of the port tile's top-left corner; every region below is offset
				// by it.
				int ix = scr_x + x * 128 - vx;
				int iy = scr_y + y * 128 - vy;
						
				dest_r.X = ix + 20;
				dest_r.Y = iy - 20;

				dest_r.Width = 128;
				dest_r.Height = 128;

				if (show_icon)
				{
					string str;

					// Visited ports show the artefact icon while an artefact is there and their
					// own icon otherwise; unvisited ports show the undiscovered icon.
					if (p.VisitedPorts.Contains(port))
					{
						if (port.ArtefactInPort >= 0)
							str = "port_artefact";
						else
							str = port.Icon;
					}
					else
						str = "port_undiscovered";

					// Region rectangles are measured in the Port screen's own layout, so adding
					// the tile position turns them into offsets from the port tile.
					FRectangle r = scr.GetRegion("background").GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);
					r.X += ix;
					r.Y += iy;
                    
					game.DrawIcon(str, r, Color.White, SpriteEffect.Normal);

					// The whole screen's "background" part is drawn shifted to the port tile in
					// the same way.
					var r2 = game.GetVirtualScreenRectangle();
					r2.X += ix;
					r2.Y += iy;
                    
					game.DrawScreen(r2, scr, "background", 1);
				}

				if (show_info)
				{
					var r2 = game.GetVirtualScreenRectangle();
					r2.X += ix;
					r2.Y += iy;
                    
					game.DrawScreen(r2, scr, "foreground", 1);

					FRectangle r = scr.GetRegion("name").GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);
					r.X += ix;
					r.Y += iy;
					
					game.DrawTextToRectangle(port.MapName, r, game.game_font, offset, offset, port_font_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.0f);
				}

				if (show_info)
				{
					// Prices for the three goods go into regions good0 to good2, from the port's
					// StaticGoodsPrices.
					for (int good_idx = 0; good_idx < 3; good_idx++)
					{
						string region_name = string.Format("good{0}", good_idx);

						FRectangle r = scr.GetRegion(region_name).GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);
						r.X += ix;
						r.Y += iy;

						game.DrawTextToRectangle(port.StaticGoodsPrices[good_idx].ToString(), r, game.game_font, offset, offset, port_font_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.1f);
					}
				}
			}

			device.Viewport = oldvp;
		}

		/// <summary>
		/// Shows, for each player moving fast, the arrows of its last movement path for a few
		/// seconds after the move starts, at half opacity and fading out at the end.
		/// </summary>
		protected void RenderPlayerPaths()
		{
			Match match = game.match;
			GraphicsDevice device = game.GraphicsDevice;

			int scr_x, scr_y, scr_w, scr_h;
			GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);

			Viewport oldvp = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

			FRectangle dest_r = new FRectangle(0, 0, 128, 128);

			int vx = (int) view_x;
			int vy = (int) view_y;

			double fade_time = 3.5;	// How much time in seconds is arrow displayed until start of fade
			double fade_duration = 0.5;		// How much time in seconds it takes to fade the arrow

			// Only players with a path that is flagged fast get arrows here; slow paths are drawn
			// by RenderHumanPlayerPaths.
			foreach (Player p in (new ValidPlayers(game.match.Players)))
			{
				if (p.MovementPath == null)
					continue;

				if (!p.MovementIsFast)
					continue;

				// Arrows disappear 3.5 seconds after the move starts.
				double dt = game.match.t - p.MovementStart;
				if (dt >= fade_time)
					continue;

				// During the last half second alpha falls from 1 to 0: 3.25 seconds in gives 1 −
				// 0.25 / 0.5 = 0.5, drawn as 64 out of 255.
				float arrow_alpha = 1.0f;
				if (dt > fade_time - fade_duration)
					arrow_alpha = (float) (1 - (dt - (fade_time - fade_duration)) / fade_duration);

				dest_r.Width = dest_r.Height = 128;
				Color col = new Color((byte)255, (byte)255, (byte)255, (byte) (128.0f * arrow_alpha));

				// Each arrow sits on a segment's start tile and points to the next point, so the
				// last point gets none.
				for (int i = 0; i < p.MovementPath.points.Count - 1; i++)
				{
					MapPathPoint p1 = p.MovementPath.points[i];
					MapPathPoint p2 = p.MovementPath.points[i + 1];

					dest_r.X = scr_x + (p1.x + match.MapBorder) * 128 - vx;
					dest_r.Y = scr_y + (p1.y + match.MapBorder) * 128 - vy;

					int dx = p2.x - p1.x;
					int dy = p2.y - p1.y;

					string icon;

					// Horizontal movement takes priority over vertical; a step with no change at
					// all shows arrow_down.
					if (dx < 0)
						icon = "arrow_left";
					else if (dx > 0)
						icon = "arrow_right";
					else if (dy < 0)
						icon = "arrow_up";
					else
						icon = "arrow_down";

					game.DrawIcon(icon, dest_r, col, SpriteEffect.Normal);
				}
			}

			device.Viewport = oldvp;
		}

		/// <summary>
		/// For a slow-moving player, draws the planned path as arrows and, for the player whose
		/// turn it is, a flashing cursor on the chosen target tile.
		/// </summary>
		protected void RenderHumanPlayerPaths(HumanPlayer hp)
		{
			Match match = game.match;
			GraphicsDevice device = game.GraphicsDevice;

			bool is_current_human_player = match.GetCurrentPlayer() == hp;

			int scr_x, scr_y, scr_w, scr_h;
			GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);

			Viewport oldvp = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

			FRectangle dest_r = new FRectangle(0, 0, 128, 128);
			int vx = (int) view_x;
			int vy = (int) view_y;

			if (hp != null)
			{
				// Fast movement hides the planned path; RenderPlayerPaths shows that trail
				// instead.
				if (!hp.MovementIsFast)
				{
					dest_r = new FRectangle(0, 0, 128, 128);

					int map_border = game.match.MapBorder;
					if (hp.CurrentPath != null)
					{
						dest_r.Width = dest_r.Height = 128;
						// Starting at 1 and stopping before the last point leaves no arrow on the
						// first or the last tile.
						for (int i = 1; i < hp.CurrentPath.points.Count - 1; i++)
						{
							MapPathPoint p1 = hp.CurrentPath.points[i];
							// No arrow is drawn on the tile under the ship.
							if (p1.x == hp.ShipX && p1.y == hp.ShipY)
								continue;

							MapPathPoint p2 = hp.CurrentPath.points[i + 1];

							dest_r.X = scr_x + (p1.x + map_border) * 128 - vx;
							dest_r.Y = scr_y + (p1.y + map_border) * 128 - vy;

							int dx = p2.x - p1.x;
							int dy = p2.y - p1.y;

							string icon;

							if (dx < 0)
								icon = "arrow_left";
							else if (dx > 0)
								icon = "arrow_right";
							else if (dy < 0)
								icon = "arrow_up";
							else
								icon = "arrow_down";

							game.DrawIcon(icon, dest_r, Color.White, SpriteEffect.Normal);
						}
					}
					
					// The cursor is drawn only for the player whose turn it is and only once
					// target tiles exist and a cursor is chosen.
					if (is_current_human_player)
					{
						if (hp.PossibleTargetTiles != null && hp.CurrentCursor != null)
						{
							dest_r.X = scr_x + (hp.CursorX + map_border) * 128 - vx;
							dest_r.Y = scr_y + (hp.CursorY + map_border) * 128 - vy;
							dest_r.Width = dest_r.Height = 128;

							// The cursor cycles through a rise, a hold, a decay and an off phase
							// taken from settings.
							float cursor_t = 1.0f;
							float attack     = Global.Settings.CursorFlashingTimeAttack;
							float visible    = Global.Settings.CursorFlashingTimeOn;
							float decay      = Global.Settings.CursorFlashingTimeDecay;
							float invisible  = Global.Settings.CursorFlashingTimeOff;

							// With rise 0.2, hold 0.5, decay 0.3 and off 0.5 the cycle is 1.5
							// seconds; at 2.0 seconds t is 0.5, which after the rise is 0.3 into
							// the hold, so the cursor is at full strength.
							float sum = attack + visible + decay + invisible;

							// Match time wrapped into one cycle.
							float t = (float) game.match.t % sum;

							if (t < attack)
							{
								cursor_t = t / attack;
							}
							else
							{
								t -= attack;

								if (t < visible)
								{
									cursor_t = 1.0f;
								}
								else
								{
									t -= visible;

									if (t < decay)
										cursor_t = 1.0f - (t / decay);
									else
									{
										t -= decay;
										cursor_t = 0.0f;
									}
								}
							}

							// Opacity runs from CursorMinOpacity up to 255: a minimum of 64 and
							// cursor_t 0.5 give 64 + 95 = 159.
							game.DrawIcon(hp.CurrentCursor, dest_r, new Color((byte)255, (byte)255, (byte)255, (byte) (Global.Settings.CursorMinOpacity + (byte) (cursor_t * (255 - Global.Settings.CursorMinOpacity)))), SpriteEffect.Normal);
						}
					}
				}
			}

			device.Viewport = oldvp;
		}

		/// <summary>
		/// Puts the move highlight on every tile the current player can reach; Draw calls it once
		/// under the ships for all tiles and again after the fog with hidden_tiles_only, so the
		/// highlights on fogged tiles show above the clouds.
		/// </summary>
		protected void RenderHumanPlayerHighlights(HumanPlayer hp, bool hidden_tiles_only)
		{
			Match match = game.match;

			// Only the player whose turn it is gets highlights.
			bool is_current_human_player = match.GetCurrentPlayer() == hp;
			if (!is_current_human_player)
				return;

			GraphicsDevice device = game.GraphicsDevice;

			int scr_x, scr_y, scr_w, scr_h;
			GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);

			Viewport oldvp = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

			FRectangle dest_r = new FRectangle(0, 0, 128, 128);
			int vx = (int) view_x;
			int vy = (int) view_y;

			if (hp != null)
			{
				if (!hp.MovementIsFast)
				{
					dest_r = new FRectangle(0, 0, 128, 128);

					int map_border = game.match.MapBorder;
					if (hp.PossibleTargetTiles != null)
					{
						var cm = game.GetIcon("cursor_move_h");
						var ct = game.GetIcon("cursor_trade_h");
						var a_c = game.GetIcon("cursor_attack_h");
						var c_c = game.GetIcon("cursor_take_h");

						bool[,] tile_is_on_drawn_path = new bool[match.MapWidth, match.MapHeight];

						if (hp.CurrentPath != null)
						{
							for (int i = 0; i < hp.CurrentPath.points.Count - 1; i++)
							{
								MapPathPoint p1 = hp.CurrentPath.points[i];
								tile_is_on_drawn_path[p1.x, p1.y] = true;
							}
						}

						Color col = new Color(255, 255, 255, 255);

						// Target tiles are in inner-map coordinates.
						foreach (var p in hp.PossibleTargetTiles)
						{
							// In the second pass, tiles the player can see are skipped, since
							// their highlight from the first pass is not covered by fog.
							if (hidden_tiles_only)
							{
								if (hp.VisibleBitmap[map_border + p.x, map_border + p.y])
									continue;
							}

							// The border is added to place the highlight in level pixels.
							dest_r.X = scr_x + (p.x + map_border) * 128 - vx;
							dest_r.Y = scr_y + (p.y + map_border) * 128 - vy;
							dest_r.Width = dest_r.Height = 128;

							game.DrawIcon(cm, dest_r, col, SpriteEffect.Normal);
						}
					}
				}
			}

			device.Viewport = oldvp;
		}
		
		/// <summary>
		/// Draws ships and monsters in the sorted order given, with a small bob, a colour mask and
		/// level badges; a player is drawn only when its tile is visible to hp or fog is disabled.
		/// </summary>
		protected void RenderPlayers(HumanPlayer hp, List<PlayerSortItem> player_list)
		{
			if (hp == null)
				return;

			Match match = game.match;

			GraphicsDevice device = game.GraphicsDevice;

			FRectangle dest_r = new FRectangle(0, 0, 128, 128);

			int scr_x, scr_y, scr_w, scr_h;
			GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);

			Viewport oldvp = SetupGameViewport(scr_x, scr_y, scr_w, scr_h);

			int vx = (int) view_x;
			int vy = (int) view_y;

            // Pixel offset of the inner map inside the bordered level.
            int offs = 128 * match.MapBorder;

			foreach (var psi in player_list)
			{
				Player p = psi.player; 

				// A bob of 2 pixels at 2.2 radians per second, phased by the low 16 bits of the Id
				// so ships do not bob together.
				double ah = game.match.t * 2.2f + (p.Id & 0xFFFF);
				float b_offs = 2.0f * ((float) Math.Sin(ah));

				float rot = 0.0f;

				int px, py;
				p.GetTilePosition(out px, out py);
                
				// The test short-circuits, so with fog disabled the bitmap is not read; the tile
				// position gets the border added before indexing.
				if (DebugDisableFog || hp == null || hp.VisibleBitmap[px + match.MapBorder, py + match.MapBorder])
				{
					int p_icon_size = p.GetIconSize();

					// GetPosition is scaled by 128 to pixels, so a fractional position moves the
					// ship smoothly between tiles.
					Vector2 player_visual_pos = p.GetPosition() * 128.0f;

					// The icon is centred on a point 128 pixels right of and below the tile's
					// bordered pixel position: position 3, border 1 and icon size 192 give X =
					// scr_x + 384 + 128 + 128 − 96 − vx.
					dest_r.X = scr_x + (int) player_visual_pos.X - vx + offs + 128 - p_icon_size / 2;
					dest_r.Y = scr_y + (int) player_visual_pos.Y - vy + offs + 128 - p_icon_size / 2 + b_offs;
					dest_r.Width = p_icon_size;
					dest_r.Height = p_icon_size;

					Icon ps_icon = game.GetIcon(p.MapIcon);
					FRectangle ps_src = ps_icon.ComputeFRectangle(ps_icon.TextureHandle.Width, ps_icon.TextureHandle.Height);
					game.SpriteDraw(ps_icon.TextureHandle, dest_r, ps_src, Color.White, SpriteEffect.Normal, rot);

					// The optional mask is multiplied over the ship in the player's mask colour,
					// tinting it per player.
					if (!string.IsNullOrEmpty(p.MapIconMask))
					{
						Icon psm_icon = game.GetIcon(p.MapIconMask);
						FRectangle psm_src = psm_icon.ComputeFRectangle(psm_icon.TextureHandle.Width, psm_icon.TextureHandle.Height);

						game.SpriteDraw(psm_icon.TextureHandle, dest_r, psm_src, p.MapIconMaskColor, SpriteEffect.Multiply, rot);
					}

					// Non-human players with attacks get a quarter-size level badge near the top
					// right, picked from DisplayLevel minus 1.
					if ((p.Attacks.Count > 0) && ((p is HumanPlayer) == false))
					{
						FRectangle level_dest = new FRectangle(dest_r.X + dest_r.Width / 8 * 5, dest_r.Y + dest_r.Width / 4, dest_r.Width / 4, dest_r.Height / 4);
						Icon level_icon = game.GetIcon("level_" + (p.DisplayLevel - 1));
						FRectangle level_src = level_icon.ComputeFRectangle(level_icon.TextureHandle.Width, level_icon.TextureHandle.Height);
						game.SpriteDraw(level_icon.TextureHandle, level_dest, level_src, Color.White, SpriteEffect.Normal, rot);
					}

					// The AI fields in the text are filled only when the player is a
					// ComputerPlayer and are left empty otherwise.
					if (DebugShowAI && (p is HumanPlayer))
					{
						ComputerPlayer cp = p as ComputerPlayer;
						game.DrawTextToRectangle(string.Format("{7}\n{8}\nWealth:{6}\nMoney:{0}\nGood0:{1}\nGood1:{2}\nGood2:{3}\nCargo:{4}\nSpeed:{5}",
							p.Money,
							p.Goods[0],
							p.Goods[1],
							p.Goods[2],
							p.Cargo,
							p.Speed,
                            WealthWinnningCondition.ComputeWealth(p as HumanPlayer),
							(cp != null) ? cp.TopLevelGoal.ToString() + ((cp.PendingExplore > 0) ? " PE" : "") : "",
							(cp != null) ? cp.ControlFrameNoInit.ToString() : ""
							),
							dest_r, 
							game.debug_font, 2, 2, Color.LightBlue, AlignFlags.Left | AlignFlags.Bottom, 0.75f);
					}
				}
			}
			
			device.Viewport = oldvp;
		}

		/// <summary>
		/// Sizes the minimap target to 8 pixels per tile including the borders; a 20 × 15 map with
		/// a 1-tile border gives 176 × 136.
		/// </summary>
		protected void CreateMinimap()
		{
			// The map size is read from the current match, so a match must be set before this
			// runs.
			minimap_w = MINIMAP_TILE_SIZE * (game.match.MapWidth + game.match.MapBorder * 2);
			minimap_h = MINIMAP_TILE_SIZE * (game.match.MapHeight + game.match.MapBorder * 2);

			rt_minimap = new RenderTarget2D(game.GraphicsDevice, minimap_w, minimap_h, false, SurfaceFormat.Color, DepthFormat.None);
		}

		/// <summary>
		/// Redraws the minimap into its render target: islands, a ship symbol per human player in
		/// its mask colour, a monster symbol for the others, then a cloud quad over each tile
		/// human_player cannot see. The previous render target is restored at the end.
		/// </summary>
		protected void RenderMiniMap(HumanPlayer human_player)
		{
			Match match = game.match;

			GraphicsDevice device = game.GraphicsDevice;
			SpriteBatch sb = game.spriteBatch;

			// Saves whatever target is bound so it can be put back; with none bound the binding's
			// RenderTarget is null, and restoring null returns drawing to the back buffer.
			var old_rt = device.GetRenderTargets().FirstOrDefault().RenderTarget as RenderTarget2D;
			device.SetRenderTarget(rt_minimap);
			// Sprite coordinates now map to the minimap's pixels; the call without arguments at
			// the end restores the default.
			game.SetSpriteRenderTargetSize(rt_minimap.Width, rt_minimap.Height);
			
			// A transparent clear lets the HUD frame show through where nothing is drawn.
			device.Clear(new Color(0, 0, 0, 0));

			game.SpriteBegin();

			int mb = game.match.MapBorder;
			FRectangle dest_r = new FRectangle(0, 0, 0, 0);

			foreach (var island in match.Map.Islands)
			{
				// Islands overhang by half a minimap tile, matching the main view's half-tile
				// overhang.
				dest_r.X = (mb + island.X) * MINIMAP_TILE_SIZE - MINIMAP_TILE_SIZE / 2;
				dest_r.Y = (mb + island.Y) * MINIMAP_TILE_SIZE - MINIMAP_TILE_SIZE / 2;
				
				dest_r.Width = (island.Mask.Width + 1) * MINIMAP_TILE_SIZE;
				dest_r.Height = (island.Mask.Height + 1) * MINIMAP_TILE_SIZE;

				game.DrawIcon(island.Icon, dest_r, Color.White, SpriteEffect.Normal);
			}

			Icon ship_symbol = game.GetIcon("ship_symbol");
			Icon monster_symbol = game.GetIcon("monster_symbol");

			dest_r = new FRectangle(0, 0, 128, 128);
            
			foreach (Player p in (new ValidPlayers(match.Players)))
			{
				// Integer division: icon size 256 or 384 gives 8 pixels and 512 gives 16.
				int psz = p.GetIconSize() / 2 / 128 * MINIMAP_TILE_SIZE;

				Vector2 player_visual_pos = p.GetPosition() * MINIMAP_TILE_SIZE;

				dest_r.Width = psz;
				// Symbols are twice as tall as they are wide.
				dest_r.Height = psz * 2;
				dest_r.X = (int) player_visual_pos.X + mb * MINIMAP_TILE_SIZE + MINIMAP_TILE_SIZE - dest_r.Width / 2;
				dest_r.Y = (int) player_visual_pos.Y + mb * MINIMAP_TILE_SIZE + MINIMAP_TILE_SIZE - dest_r.Height / 2;

				// Human ships take their mask colour at full alpha; others use plain white.
				Color col = Color.White;
				HumanPlayer hp = p as HumanPlayer;
				if (hp != null)
				{
					col = new Color(hp.MapIconMaskColor.R, hp.MapIconMaskColor.G, hp.MapIconMaskColor.B, (byte) 255);
					game.DrawIcon(ship_symbol, dest_r, col, SpriteEffect.Normal);
				}
				else
				{
					game.DrawIcon(monster_symbol, dest_r, col, SpriteEffect.Normal);
				}
            }

			// The batch is closed before the cloud pass so the effect parameters are set before
			// the next batch begins.
			game.SpriteEnd();

			// Clouds

			if (human_player != null)
			{
				if (!DebugDisableFog)
				{
					var icon_minimap_clouds = game.GetIcon("minimap_clouds");
					var src_icon_minimap_clouds = icon_minimap_clouds.ComputeFRectangle(icon_minimap_clouds.TextureHandle.Width, 
						icon_minimap_clouds.TextureHandle.Height);

					// Passes the effect the cloud icon's rectangle within its texture, the
					// reciprocal of the target size, and the texture itself, for the MinimapTile
					// draws below to read.
					game.eff_sprites.Parameters["MinimapTextureRect"].SetValue(new Vector4(
						src_icon_minimap_clouds.X, 
						src_icon_minimap_clouds.Y, 
						src_icon_minimap_clouds.Width, 
						src_icon_minimap_clouds.Height));
					
					game.eff_sprites.Parameters["MinimapPos"].SetValue(new Vector4(0, 0, 
						1.0f / rt_minimap.Width,
						1.0f / rt_minimap.Height));

					game.eff_sprites.Parameters["MinimapTexture"].SetValue(icon_minimap_clouds.TextureHandle);

					game.SpriteBegin();

					Color clr = new Color(255, 255, 255, 255);
					FRectangle src = new FRectangle(0.0f, 0.0f, 1.0f, 1.0f);
					// Each quad is 8 × 8, one minimap tile, and is shifted 2 pixels up and left.
					dest_r = new FRectangle(0.0f, 0.0f, 128 / 16, 128 / 16);

					for (int y = 0; y < match.MapHeight + 2 * mb; y++)
					{
						dest_r.Y = y * dest_r.Height - 128 / 64;

						for (int x = 0; x < match.MapWidth + 2 * mb; x++)
						{
							// The loops cover the whole bordered map, so the visibility bitmap
							// must be at least that large.
							if (human_player.VisibleBitmap[x, y])
								continue;

							dest_r.X = x * dest_r.Width - 128 / 64;
						
							game.SpriteDraw(map_cloud_mask, dest_r, src, clr, SpriteEffect.MinimapTile);
						}
					}

					game.SpriteEnd();
				}
			}

			// Puts back the render target saved at the start.
			device.SetRenderTarget(old_rt);
			game.SetSpriteRenderTargetSize();
		}

		/// <summary>
		/// Map viewport in virtual-screen pixels: 385 pixels in from the left, the full 1080
		/// height, and the rest of the width, so a 1920-wide virtual screen gives 1535.
		/// </summary>
		public void GetGameViewport(out int scr_x, out int scr_y, out int scr_w, out int scr_h)
		{
			scr_x = 385;
			scr_y = 0;
			scr_w = (int) game.GetVirtualScreenSize().X - scr_x;
			scr_h = 1080;
		}

		public void FocusView()
		{
			focus_view = true;
		}

		/// <summary>
		/// Scrolls the view for dt seconds, either pulling the focus tile into a central band or
		/// following the mouse near the screen edges; the push distance becomes a speed with a dead
		/// zone, a cap and a faster zone, and the result is clamped to the level.
		/// </summary>
		public void MoveView(double dt, int focus_x, int focus_y)
		{
			double old_view_x = view_x;
			double old_view_y = view_y;

			Match match = game.match;

			int scr_x, scr_y, scr_w, scr_h;
			GetGameViewport(out scr_x, out scr_y, out scr_w, out scr_h);

			// Focus tile centre relative to the view: tile plus border, times 128, minus the
			// scroll, plus 64.
			int fx = (focus_x + match.MapBorder) * 128 - (int) view_x + 64;
			int fy = (focus_y + match.MapBorder) * 128 - (int) view_y + 64;

			int dx = 0;
			int dy = 0;
			int edge = 192;

			// In focus mode the margin is half the viewport height: horizontally the tile is kept
			// between 540 and width − 540, and vertically both limits are 540, so it is pulled to
			// the middle row.
			if (focus_view)
			{
				// With height 1080 and width 1535 the horizontal band is 540 to 995.
				int margin = scr_h / 2;

				if (fx < margin)
					dx = fx - margin;
				if (fx > scr_w - margin)
					dx = fx - (scr_w - margin);
				if (fy < margin)
					dy = fy - margin;
				if (fy > scr_h - margin)
					dy = fy - (scr_h - margin);
			}
			else
			{
				int mx, my;
				// Without a mouse position the push stays zero and only the clamping below
				// applies.
				if (game.MousePos(out mx, out my))
				{
					// Within 96 pixels of the far left the push is mouse X − 192, between −192 and
					// −96.
					if (mx < edge / 2)
						dx = mx - edge;
					// Just inside the map's left edge, up to 192 pixels past 385, the push is a
					// fixed −96.
					if (mx > scr_x && mx < scr_x + edge)
						dx = -edge / 2;
					if (mx > scr_x + scr_w - edge)
						dx = mx - (scr_x + scr_w - edge);
					if (my < edge)
						dy = my - edge;
					if (my > scr_y + scr_h - edge)
						dy = my - (scr_y + scr_h - edge);
				}
			}

			// Past a 10-pixel dead zone the speed is 20 pixels per second per pixel of push,
			// capped at 1200; beyond 200 more pixels it gains 10 per extra pixel, capped at 1500
			// more.
			double speed_mul = 20;
			int max_speed = 1200;
			int fast_speed_mul = 10;
			int max_fast_speed = 1500;
			int dead_zone = 10;
			int fast_zone = 200;

			// A push of −96 loses the dead zone to −86 and gives min(1200, 1720), so −1200 pixels
			// per second; 40 gives 30 × 20 = 600; 300 gives 1200 + 90 × 10 = 2100.
			if (Math.Abs(dx) > dead_zone)
			{
				dx -= dead_zone * Math.Sign(dx);
				int speed = Math.Sign(dx) * Math.Min(max_speed, (int) (Math.Abs(dx) * speed_mul));
				if (Math.Abs(dx) > fast_zone)
				{
					dx -= fast_zone * Math.Sign(dx);
					speed += Math.Sign(dx) * Math.Min(max_fast_speed, Math.Abs(dx) * fast_speed_mul);
				}
				view_x += dt * speed;
			}

			if (Math.Abs(dy) > dead_zone)
			{
				dy -= dead_zone * Math.Sign(dy);
				int speed = Math.Sign(dy) * Math.Min(max_speed, (int) (Math.Abs(dy) * speed_mul));
				if (Math.Abs(dy) > fast_zone)
				{
					dy -= fast_zone * Math.Sign(dy);
					speed += Math.Sign(dy) * Math.Min(max_fast_speed, Math.Abs(dy) * fast_speed_mul);
				}
				view_y += dt * speed;
			}

			// The minimum is applied after the maximum, so a level narrower than the viewport ends
			// with a negative view.
			view_x = Math.Max(0.0, view_x);
			view_y = Math.Max(0.0, view_y);
			view_x = Math.Min(LevelW - scr_w, view_x);
			view_y = Math.Min(LevelH - scr_h, view_y);

			// Focus mode ends when the view barely moved, which includes being stopped at a level
			// edge.
			if (Math.Abs(old_view_x - view_x) < 1 && Math.Abs(old_view_y - view_y) < 1)
				focus_view = false;
		}

		/// <summary>
		/// Advances the match by the frame time, scrolls the camera for the local human player
		/// during normal turns, keeps the music in step with the match state, and runs the game
		/// menu.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			double t = gameTime.TotalGameTime.TotalSeconds;
			double dt;
			// The first frame after construction gets dt 0, because last_gt starts at 0.
			if (last_gt > 0)
				dt = t - last_gt;
			else
				dt = 0;
			last_gt = t;

			Match match = game.match;
			// Tile animations are stepped with the match clock after the match itself is updated.
			match.Update(dt);
			match.Map.TileAnimationsFrame(match.t);

			HumanPlayer local_player = GetLocalPlayer();
			// Scrolling happens only for a local player that is not a ComputerPlayer, while the
			// player whose turn it is is human, has no info screen open, has no queued message,
			// and the match is in PlayerControl.
			if (local_player != null && !(local_player is ComputerPlayer))
			{
				HumanPlayer current_player = game.match.GetCurrentHumanPlayer();
				// MoveView is given the match's own dt and the local ship's tile as the focus.
				if (current_player != null && !current_player.ShowInfo && game.match.PlayerMessages.Count == 0 && Match.IsHumanPlayer(current_player) && match.state == Match.State.PlayerControl)
				{
					MoveView(match.dt, local_player.ShipX, local_player.ShipY);
				}
			}

			// In port and during normal play the exploration theme plays; a fight switches to the
			// battle theme only when a human takes part, and otherwise the current music carries
			// on.
			if (match.state == Match.State.PlayerInPort)
			{
				SetActiveMusic("Exploration");
			}
			else if (match.state == Match.State.PlayerAttack)
			{
				// The combat may still be null in PlayerAttack, so it is checked first.
				if (match.combat != null && (Match.IsHumanPlayer(match.combat.attacker) || Match.IsHumanPlayer(match.combat.victim)))
					SetActiveMusic("Battle");
			}
			else
			{
				SetActiveMusic("Exploration");
			}

			// The menu button is read only while the menu is closed, so a click opens the menu and
			// calls its Enter.
			bool menu_clicked = !game.match.GameMenuActive && game.ButtonClicked("MenuButton");
			if (menu_clicked)
			{
				game.match.GameMenuActive = !game.match.GameMenuActive;
				if (game.match.GameMenuActive)
					game_menu.Enter(gameTime);
				else
					game_menu.Leave(gameTime);
			}

			// While open, the menu gets its update every frame.
			if (game.match.GameMenuActive)
			{
				game_menu.Update(gameTime);
			}
		}

		/// <summary>
		/// Draws the port dialog for the current human player, with the tab in PortMenuTab: trade
		/// rows, upgrade offers or the port's quests. The active tab's label uses the
		/// button_trade_p art, and pointers mark tabs that have something on offer.
		/// </summary>
		public void DrawPlayerInPort()
		{
			const int text_scale = 2;

			float blend = game.GetDialogOpacity(game.match.ShowInPortStartTime);
			byte opacity = (byte) (blend * 255);
			Color text_color = game.GetFontColor(opacity, TextColor.Normal);
			Color text_color_grey = game.GetFontColor(opacity, TextColor.Grey);

			SpriteBatch sb = game.spriteBatch;
			GraphicsDevice device = game.GraphicsDevice;

			HumanPlayer p = game.match.GetCurrentHumanPlayer();

			FadeExistingGraphics(blend);

			game.SpriteBegin();

			Screen scr = null;

			// Tab 0 is trading, 1 upgrades and 2 quests; any other value draws no screen and no OK
			// button.
			if (p.PortMenuTab == 0)
			{
				scr = game.GetScreen("GameInPortTrade");
				game.DrawScreen(game.GetVirtualScreenRectangle(), scr, blend);

				game.DrawTextButton(scr, "button_trade_p", game.texts["Trade"], "TradeLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
				game.DrawTextButton(scr, "button_trade", game.texts["Upgrade"], "UpgradeLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
				game.DrawTextButton(scr, "button_trade", game.texts["Quests"], "QuestsLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);

				game.DrawTextToRegion(scr, game.texts["TradeBuy"], "TradeBuyLabel", game.game_font, text_scale, text_scale, text_color);
				game.DrawTextToRegion(scr, game.texts["TradeOnShip"], "TradeOnShipLabel", game.game_font, text_scale, text_scale, text_color);
				game.DrawTextToRegion(scr, game.texts["TradePaidPrice"], "TradePaidPriceLabel", game.game_font, text_scale, text_scale, text_color);

				// A KeyNotFoundException from a lookup in the rows stops the remaining rows for
				// this frame; the rest of the dialog still draws.
				try
				{
					for (int i = 0; i < 3; i++)
					{
						Color row_color;
						Color unable_color;

						// The selected row uses the TradeActive colour; any row that cannot buy
						// uses TradeUnable.
						if (i == p.PortMenuRow)
						{
							row_color = game.GetFontColor(TextColor.TradeActive);
							unable_color = game.GetFontColor(TextColor.TradeUnable);
						}
						else
						{
							row_color = text_color;
							unable_color = game.GetFontColor(TextColor.TradeUnable);
						}

						// Both colours take the dialog's opacity so they fade with it.
						row_color.A = unable_color.A = opacity;

						PortTradeMenuRow row = p.PortTradeMenu[i];

						game.DrawTextToRegion(scr, game.GetText(string.Format("Good{0}", i)), string.Format("TradeSellGood{0}", i), game.game_font, text_scale, text_scale, row_color);
						game.DrawTextToRegion(scr, string.Format("{0}", row.paid_price), string.Format("TradePaidPriceGood{0}", i), game.game_font, text_scale, text_scale, row_color);
						game.DrawTextButton(scr, "button_trade_coin", string.Format("{0}", row.buy), string.Format("TradeBuyGood{0}", i), game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.0f, row.can_buy ? row_color : unable_color);
						game.DrawTextButton(scr, "button_trade_arrow", string.Format("{0}", row.state), string.Format("TradeStateGood{0}", i), game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.0f, row_color);
					}
				}
				catch (KeyNotFoundException)
				{
				}
			}
			else if (p.PortMenuTab == 1)
			{
				Port port = p.CurrentPort;

				scr = game.GetScreen("GameInPortUpgrade");
				game.DrawScreen(game.GetVirtualScreenRectangle(), scr, blend);

				game.DrawTextButton(scr, "button_trade", game.texts["Trade"], "TradeLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
				game.DrawTextButton(scr, "button_trade_p", game.texts["Upgrade"], "UpgradeLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
				game.DrawTextButton(scr, "button_trade", game.texts["Quests"], "QuestsLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);

				// Attack upgrade

				Attack attack = p.GetAttackByType(port.UpgradeAttack);

				Color col = text_color;
				col.A = opacity;

				game.DrawIconToRegion(scr, string.Format("upgrade_icon_{0}", Attack.GetInternalName(port.UpgradeAttack)), "UpgradeIcon0", col, AlignFlags.HCenter | AlignFlags.VCenter);

				// A negative price hides the price button and arrow; a price above the player's
				// money greys the row.
				int price = p.UpgradePrice((int) port.UpgradeAttack);
				// UpgradePrice is indexed by the attack type for attacks, 3 for cargo, 4 for speed
				// and 5 for the artefact.
				if (price >= 0 && price > p.Money)
					col = game.GetFontColor(opacity, TextColor.TradeUnable);

				if (price >= 0)
				{
					game.DrawButton(scr, "button_trade_coin", "Price0", Color.White);
					game.DrawIconToRegion(scr, "upgrade_icon_arrow", "Arrow0", col, AlignFlags.HCenter | AlignFlags.VCenter);
					game.DrawTextToRegion(scr, string.Format("{0}", price), "Price0", game.game_font, text_scale, text_scale, col);
				}

				// The level shown is the player's current level of the attack this port upgrades.
				game.DrawTextToRegion(scr, attack.level.ToString(), "Level0", game.menu_font, 1, 1, col, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);

				// Cargo upgrade

				col = text_color;

				game.DrawIconToRegion(scr, "upgrade_icon_cargo", "UpgradeIcon1", col, AlignFlags.HCenter | AlignFlags.VCenter);

				price = p.UpgradePrice(3);
				if (price >= 0 && price > p.Money)
					col = game.GetFontColor(opacity, TextColor.TradeUnable);

				if (price >= 0)
				{
					game.DrawButton(scr, "button_trade_coin", "Price1", Color.White);
					game.DrawIconToRegion(scr, "upgrade_icon_arrow", "Arrow1", col, AlignFlags.HCenter | AlignFlags.VCenter);
					game.DrawTextToRegion(scr, string.Format("{0}", price), "Price1", game.game_font, text_scale, text_scale, col);
				}

				game.DrawTextToRegion(scr, p.Cargo.ToString(), "Level1", game.menu_font, text_scale, text_scale, col, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);

				// Speed upgrade

				col = text_color;
				col.A = opacity;

				game.DrawIconToRegion(scr, "upgrade_icon_speed", "UpgradeIcon2", col, AlignFlags.HCenter | AlignFlags.VCenter);

				price = p.UpgradePrice(4);
				if (price >= 0 && price > p.Money)
					col = game.GetFontColor(opacity, TextColor.TradeUnable);

				if (price >= 0)
				{
					game.DrawButton(scr, "button_trade_coin", "Price2", Color.White);
					game.DrawIconToRegion(scr, "upgrade_icon_arrow", "Arrow2", col, AlignFlags.HCenter | AlignFlags.VCenter);
					game.DrawTextToRegion(scr, string.Format("{0}", price), "Price2", game.game_font, text_scale, text_scale, col);
				}

				game.DrawTextToRegion(scr, p.Speed.ToString(), "Level2", game.menu_font, text_scale, text_scale, col, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);

				// Artefact

				price = p.UpgradePrice(5);
				// int.MaxValue means the port has no artefact for the player, so the row is
				// hidden; 0 means it is already owned, drawn at half alpha with level 1 and no
				// price.
				if (price != int.MaxValue)
				{
					col = text_color;
					col.A = opacity;

					string artefact_icon = string.Format("artefact_{0}", port.ArtefactInPort);
					// The artefact icon is chosen by the artefact index stored on the port.
					game.DrawIconToRegion(scr, artefact_icon, "UpgradeIcon3", (price == 0) ? new Color(col.R, col.G, col.B, (byte) 128) : col, AlignFlags.HCenter | AlignFlags.VCenter);

					if (price >= 0 && price > p.Money)
						col = game.GetFontColor(opacity, TextColor.TradeUnable);

					if (price > 0)
					{
						game.DrawButton(scr, "button_trade_coin", "Price3", Color.White);
						game.DrawIconToRegion(scr, "upgrade_icon_arrow", "Arrow3", col, AlignFlags.HCenter | AlignFlags.VCenter);
						game.DrawTextToRegion(scr, string.Format("{0}", price), "Price3", game.game_font, text_scale, text_scale, col);
					}

					// The level digit is 1 when the price is 0 and 0 otherwise.
					int artefact_level = (price != 0) ? 0 : 1;
					game.DrawTextToRegion(scr, artefact_level.ToString(), "Level3", game.menu_font, text_scale, text_scale, col, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
				}
				else if (p.UpgradeMenuIndex == 3)
				{
					// With the artefact row hidden, a selection on it moves back to the speed row.
					p.UpgradeMenuIndex = 2;
				}
			}
			else if (p.PortMenuTab == 2)
			{
				scr = game.GetScreen("GameInPortQuests");
				game.DrawScreen(game.GetVirtualScreenRectangle(), scr, blend);

				game.DrawTextButton(scr, "button_trade", game.texts["Trade"], "TradeLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
				game.DrawTextButton(scr, "button_trade", game.texts["Upgrade"], "UpgradeLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
				game.DrawTextButton(scr, "button_trade_p", game.texts["Quests"], "QuestsLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);

				game.DrawTextToRegion(scr, game.texts["QuestType"], "QuestLabelType", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
				game.DrawTextToRegion(scr, game.texts["QuestDifficulty"], "QuestLabelDifficulty", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
				game.DrawTextToRegion(scr, game.texts["QuestExpire"], "QuestLabelExpire", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);

				for (int i = 0; i < p.CurrentPort.Quests.Count; i++)
				{
					// The selected quest uses the normal colour and the others grey; quests this
					// player accepted switch to the accepted colours.
					Color col = (p.QuestMenuIndex == i) ? text_color : text_color_grey;
					col.A = opacity;

					Quest quest = p.CurrentPort.Quests[i];

					// A quest counts as accepted when any of its acceptance records has this
					// player's Id.
					if (quest.Accepted.Count(pq => pq.PlayerId == p.Id) > 0)
						col = (p.QuestMenuIndex == i) ? game.GetFontColor(TextColor.AcceptedQuest) : game.GetFontColor(TextColor.AcceptedQuestGrey);

					string destination = quest.GetDestination();

					game.DrawButton(scr, "button_trade_item", string.Format("Item{0}", i), new Color((byte) 0, (byte) 0, (byte) 0, (byte) 0));
					game.DrawTextToRegion(scr, destination, string.Format("Type{0}", i), game.game_font, text_scale, text_scale, col, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
					game.DrawIconToRegion(scr, "level_" + (quest.Level - 1), string.Format("Diff{0}", i), col, AlignFlags.HCenter | AlignFlags.VCenter);

					// Turns left is ExpireTurn minus the current turn: 12 and 10 give "2 turns
					// left", and a negative value shows the expired text.
					int turns_left = quest.ExpireTurn - game.match.Turn;
					string expire_text;
					if (turns_left < 0)
						expire_text = game.texts["QuestExpired"];
					else
						expire_text = string.Format(game.texts["QuestTurnsLeft"], turns_left);

					game.DrawTextToRegion(scr, expire_text, string.Format("Expire{0}", i), game.game_font, text_scale, text_scale, col, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);

					// Only the selected quest's description is drawn, with its reward appended in
					// brackets.
					int desc_index = p.QuestMenuIndex;
					if (desc_index == i)
					{
						Quest desc_quest = p.CurrentPort.Quests[desc_index];
						string quest_desc = desc_quest.GetDescription() + " ($" + desc_quest.ComputeQuestReward() + ")";

						game.DrawTextToRegion(scr, quest_desc, "QuestDescription", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.Bottom | AlignFlags.WrapText, 0.8f);
					}
				}
			}

			if (scr != null)
			{
				game.DrawButton(scr, "button_ok", "ButtonOk", Color.White);

				// A pointer marks the Upgrade label when the port holds an artefact, and the
				// Quests label when the port has quests.
				if (p.CurrentPort.ArtefactInPort >= 0)
				{
					BaseRegion br = scr.GetRegion("UpgradeLabel");
					if (br != null)
					{
						FRectangle pointer_rc = br.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);
						// A 52-pixel pointer starting 38 pixels in from the label's right edge and
						// 40 pixels up from its bottom, so it overhangs by 14 and 12 pixels.
						pointer_rc.X += pointer_rc.Width - 38;
						pointer_rc.Y += pointer_rc.Height - 40;
						pointer_rc.Width = 52;
						pointer_rc.Height = 52;

						game.DrawIconToRectangle("pointer", pointer_rc, Color.White, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio, SpriteEffect.Normal, 0);
					}
				}

				// Same placement as the Upgrade pointer, on the Quests label.
				if (p.CurrentPort.Quests.Count > 0)
				{
					BaseRegion br = scr.GetRegion("QuestsLabel");
					if (br != null)
					{
						FRectangle pointer_rc = br.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);
						pointer_rc.X += pointer_rc.Width - 38;
						pointer_rc.Y += pointer_rc.Height - 40;
						pointer_rc.Width = 52;
						pointer_rc.Height = 52;

						game.DrawIconToRectangle("pointer", pointer_rc, Color.White, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio, SpriteEffect.Normal, 0);
					}
				}
			}

			game.SpriteEnd();
		}

		/// <summary>
		/// Prints the network gamers and players' network counters in a column from the top left.
		/// </summary>
		private void DrawNetDebugInfo()
		{
			GraphicsDevice device = game.GraphicsDevice;
			SpriteBatch sb = game.spriteBatch;
			AtgFont font = game.menu_font;
			Match match = game.match;

			Vector2 pos = new Vector2(16, 16);
			Color col = Color.Magenta;
			float dy = game.debug_font.DisplayLineSpacing;
			// Prints one line with a black shadow 1 pixel down and right, then moves down one
			// line.
			DrawStr lprint = (string s) =>
			{
				game.DebugString(game.debug_font, s, new Vector2(pos.X + 1, pos.Y + 1), Color.Black);
				game.DebugString(game.debug_font, s, pos, col);
				pos.Y += dy;
			};

			game.SpriteBegin();
			
			if ((game.ns != null) && (!game.ns.IsDisposed))
			{
				lprint("Network gamers");
				lprint("");

				// Gamer tags are set to players by SetupNetworkGame; the player Id is read from
				// that tag.
				foreach (var gamer in game.ns.AllGamers)
				{
					var p = gamer.Tag as Player;
					lprint(string.Format("Gamertag:{0} Id:{1} Host:{2} Local:{3} PlayerId:{4}", gamer.Gamertag, gamer.Id, gamer.IsHost, gamer.IsLocal, p.Id));
				}

				lprint("");
				lprint("Players");
				lprint("");

				foreach (Player k in (new ValidPlayers(game.match.Players)))
				{
					lprint(string.Format("Id:{0} {1} LocalCmds:{2} ServerCmds:{3} PktMax:{4} PktAvg:{5}", k.Id, k.ToString(), k.stat_local_cmds, k.stat_server_cmds, k.stat_packet_max, k.stat_packet_avg));
				}
			}
			else
			{
				lprint(string.Format("NetworkSession is not valid"));
			}
			
			game.SpriteEnd();
		}

		/// <summary>
		/// Prints the match state and players in a column near the right edge, then island and port
		/// names at their map positions.
		/// </summary>
		private void DrawDebugInfo()
		{
			GraphicsDevice device = game.GraphicsDevice;
			SpriteBatch sb = game.spriteBatch;
			AtgFont font = game.menu_font;
			Match match = game.match;

			// The column starts 300 pixels from the right edge of the current viewport.
			Vector2 pos = new Vector2(device.Viewport.Width - 300, 16);
			Color col = Color.Magenta;
			float dy = game.debug_font.DisplayLineSpacing;
			DrawStr lprint = (s) =>
			{
				game.DebugString(game.debug_font, s, new Vector2(pos.X + 1, pos.Y + 1), Color.Black);
				game.DebugString(game.debug_font, s, pos, col);
				pos.Y += dy;
			};

			game.SpriteBegin();
			lprint(string.Format("Match.t:{0}", match.t));
			lprint(string.Format("Match.state:{0}", match.state));

			lprint(string.Format("Turn:{0}", match.Turn));
			lprint(string.Format("PlayersInTurn:{0}", match.PlayersInTurn.Count));

			if (match.PlayersInTurn.Count > 0)
				lprint(string.Format("CurrentPlayer:{0}", match.PlayersInTurn[0].Id));
			
			if (match.combat != null)
				lprint(string.Format("CombatState:{0}", match.combat.state));

			lprint("Players in turn:");
			foreach (var p in match.PlayersInTurn)
			{
				lprint(string.Format("{4} {0} {1} Alive={2} Died={3}", p.Name, p.ToString(), p.Alive, p.Died, p.Id));
			}

			lprint("All valid players:");
			foreach (Player p in (new ValidPlayers(match.Players)))
			{
				lprint(string.Format("{4} {0} {1} Alive={2} Died={3}", p.Name, p.ToString(), p.Alive, p.Died, p.Id));
			}

			int vx = (int) view_x;
			int vy = (int) view_y;
			
			// The print position jumps to each island; the port loop sits inside the island loop,
			// so the port names are printed again for each island.
			foreach (var island in match.Map.Islands)
			{
				pos = new Vector2(island.X * 128 - vx + 64, island.Y * 128 - vy + 64);
				col = Color.DarkRed;
				
				lprint(string.Format("Name:{0}", island.Name));

				// Port labels add the border and the scroll to place the name at the port's tile.
				foreach (var port in match.Map.Ports)
				{
					pos = new Vector2((match.MapBorder + port.X) * 128 - vx, (match.MapBorder + port.Y) * 128 - vy);
					col = Color.DarkViolet;
				
					lprint(string.Format("Name:{0}", port.Name));
				}
			}

			game.SpriteEnd();
		}
	    
		/// <summary>
		/// Draws a card with the vanishing shader effect; the batch is restarted around it so the
		/// mask parameters set here apply to this one card, and a batch is left open as the caller
		/// expects.
		/// </summary>
		private void DrawVanishingCard(FRectangle dest_rect, Color col, Color number_color, string button_text, Attack attack, bool flip)
		{
			SpriteBatch sb = game.spriteBatch;

			// Ending first flushes sprites queued with earlier parameters before the masks change.
			game.SpriteEnd();
			game.SpriteBegin();

			Icon card_icon = game.GetIcon(attack.card.Icon);
			Icon vanish_icon = game.GetIcon("card_vanish_0");

			FRectangle card_src = card_icon.ComputeFRectangle(card_icon.TextureHandle.Width, card_icon.TextureHandle.Height);
			FRectangle vanish_src = vanish_icon.ComputeFRectangle(vanish_icon.TextureHandle.Width, vanish_icon.TextureHandle.Height);

			// The card's and the vanish sprite's texture rectangles are handed to the effect as
			// CardMask and VanishMask.
			game.eff_sprites.Parameters["CardMask"].SetValue(new Vector4(card_src.X, card_src.Y, card_src.Width, card_src.Height));
			game.eff_sprites.Parameters["VanishMask"].SetValue(new Vector4(vanish_src.X, vanish_src.Y, vanish_src.Width, vanish_src.Height));
				
			game.DrawIconToRectangle(card_icon, dest_rect, col, AlignFlags.FillKeepRatio | (flip ? AlignFlags.HMirror : AlignFlags.NoAlign), SpriteEffect.VanishCard, 0);

			// Flushes the vanishing card and reopens a batch for the caller.
			game.SpriteEnd();
			game.SpriteBegin();
		}

		/// <summary>
		/// Draws an attack card and its level number; a human player's card is drawn as a button so
		/// it can be clicked, while other cards, and cards drawn with a null player, are drawn as
		/// plain icons.
		/// </summary>
		private void DrawCard(FRectangle dest_rect, Color col, Color number_color, string button_text, Attack attack, bool flip, Player player)
		{
			SpriteBatch sb = game.spriteBatch;
			
			// Only a human owner makes the card a button, whose name is the card type string.
			if (player != null && Match.IsHumanPlayer(player))
			{
				if (game.DrawButtonToRect(attack.card.Icon, attack.card.Type.ToString(), dest_rect, col, AlignFlags.FillKeepRatio | (flip ? AlignFlags.HMirror : AlignFlags.NoAlign)))
				{
					col = Color.Lerp(col, Color.Black, 0.5f);
				}
			}
			else
			{
				game.DrawIconToRectangle(attack.card.Icon, dest_rect, col, AlignFlags.FillKeepRatio | (flip ? AlignFlags.HMirror : AlignFlags.NoAlign), SpriteEffect.Normal, 0);
			}

			var fsz = (dest_rect.Height / 4);

			FRectangle icon_rect = new FRectangle(
				dest_rect.X,
				dest_rect.Y + dest_rect.Height - fsz * 2 + fsz / 2,
				fsz,
				fsz);

			Vector2 number_pos = new Vector2(dest_rect.X + dest_rect.Width / 3, dest_rect.Y + dest_rect.Height - dest_rect.Height / 4);
			string strnum = string.Format("{0}", attack.level);			

			// Saves the special-character animation setting, turns it off while the level number
			// is drawn, and restores it afterwards.
			bool special_chars_anim = game.SpecialCharsAnimationEnabled;

			// A zero-size rectangle at the card's horizontal centre, 15% down, so the centring
			// flags place the number around that point.
			var number_rect = new FRectangle(dest_rect.X + dest_rect.Width / 2, dest_rect.Y + (dest_rect.Height * 0.15f), 0, 0);

			// Switched off so the number is drawn as plain digits.
			game.SpecialCharsAnimationEnabled = false;

			game.DrawTextToRectangle(strnum, number_rect, game.menu_font, 0, 0, number_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.4f);

			game.SpecialCharsAnimationEnabled = special_chars_anim;
		}
		
		/// <summary>
		/// Draws the current player's info dialog in one of three tabs from ShowInfoTab: accepted
		/// quests, a standings list of up to four human players, or the match goal. Each tab opens
		/// and closes its own batch.
		/// </summary>
		private void DrawPlayerInfoScreen()
		{
			const int text_scale = 2;
			SpriteBatch sb = game.spriteBatch;
			GraphicsDevice device = game.GraphicsDevice;
			
			float blend = game.GetDialogOpacity(game.match.ShowInfoStartTime);
			Color dialog_color = new Color((byte)255, (byte)255, (byte)255, (byte) (blend * 255));
			Color text_color = game.GetFontColor((byte) (blend * 255), TextColor.Normal);
			Color text_color_grey = game.GetFontColor((byte) (blend * 255), TextColor.Grey);

			FadeExistingGraphics(blend);

			Screen scr;
			// The current player is cast to HumanPlayer and used without a null check.
			HumanPlayer p = game.match.GetCurrentPlayer() as HumanPlayer;
			
			// Tab 0 is quests, tab 1 player info, and any other value the goal tab, which is drawn
			// right here.
			if (p.ShowInfoTab == 0)
			{
				scr = game.GetScreen("QuestInfo");
			}
			else if (p.ShowInfoTab == 1)
			{
				scr = game.GetScreen("PlayerInfo");
			}
			else
			{
				// The goal tab shows the win condition's start message as wrapped text.
				scr = game.GetScreen("GoalInfo");
				if (scr != null)
				{
					Vector2 origin = new Vector2(0, 0);
					Vector2 vsa = game.GetVirtualScreenSize();

					game.SpriteBegin();

					game.DrawScreen(game.GetVirtualScreenRectangle(), scr, (AtGame.EnableRegion) null, blend);
					game.DrawButton(scr, "button_ok", "ButtonOk", Color.White);
					
					game.DrawTextButton(scr, "button_trade", game.texts["PlayerInfoQuests"], "QuestsLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
					game.DrawTextButton(scr, "button_trade", game.texts["PlayerInfoInfo"], "InfoLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
					game.DrawTextButton(scr, "button_trade_p", game.texts["PlayerInfoGoal"], "GoalLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
					
					game.DrawTextToRegion(scr, game.match.WinCondition.GetGameStartMessageText(), "Goal", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.WrapText, 1.0f);

					game.SpriteEnd();
				}
			}
			
			if (scr != null)
			{
				// Quest tab: a transparent button per quest row, with the description of the
				// selected one.
				if (p.ShowInfoTab == 0)
				{
		            // Keeps the selection within the list; with no quests it becomes −1, which the
		            // range check further down skips.
		            p.QuestsIndex = Math.Min(p.Quests.Count - 1, p.QuestsIndex);

					game.SpriteBegin();

					game.DrawScreen(game.GetVirtualScreenRectangle(), scr, (AtGame.EnableRegion) null, blend);
					game.DrawButton(scr, "button_ok", "ButtonOk", Color.White);

					game.DrawTextButton(scr, "button_trade_p", game.texts["PlayerInfoQuests"], "QuestsLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
					game.DrawTextButton(scr, "button_trade", game.texts["PlayerInfoInfo"], "InfoLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
					game.DrawTextButton(scr, "button_trade", game.texts["PlayerInfoGoal"], "GoalLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);

					// Quest list
					
					game.DrawTextToRegion(scr, game.texts["QuestType"], "QuestLabelType", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
					game.DrawTextToRegion(scr, game.texts["QuestDifficulty"], "QuestLabelDifficulty", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
					game.DrawTextToRegion(scr, game.texts["QuestEnd"], "QuestLabelExpire", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);

					for (int i = 0; i < p.Quests.Count; i++)
					{
						// The row's transparent button reports a press, which darkens the row by
						// 10%; the selected row is lightened halfway to white.
						bool button_pressed = game.DrawButton(scr, "button_ok", string.Format("Item{0}", i), new Color((byte) 0, (byte) 0, (byte) 0, (byte) 0));

						Color col = text_color;
						
						// Lightening is applied before the press darkening, so a pressed selected
						// row is lightened and then darkened.
						if (i == p.QuestsIndex)
							col = Color.Lerp(col, Color.White, 0.5f);

						if (button_pressed)
							col = Color.Lerp(col, Color.Black, 0.1f);

						Quest quest = p.Quests[i];
						// Rows show details only for quests this player accepted, because the turn
						// count needs that acceptance's StartTurn.
						var pq = quest.Accepted.Find(q => q.PlayerId == p.Id);

						if (pq != null)
						{
							string str = quest.GetDestination();
							game.DrawTextToRegion(scr, str, string.Format("Type{0}", i), game.game_font, text_scale, text_scale, col, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
			            
							game.DrawIconToRegion(scr, string.Format("level_" + (quest.Level - 1), i), string.Format("Diff{0}", i), col, AlignFlags.HCenter | AlignFlags.VCenter);

							// Turns left is StartTurn plus TurnsToFinish minus the current turn:
							// start 5, 8 to finish and turn 10 give 3.
							int turns_left = (pq.StartTurn + quest.TurnsToFinish) - game.match.Turn;
							game.DrawTextToRegion(scr, string.Format(game.texts["QuestFinishTurnsLeft"], turns_left), string.Format("Expire{0}", i), game.game_font, text_scale, text_scale, col, AlignFlags.HCenter | AlignFlags.VCenter, 0.8f);
						}
					}

					// The description is drawn only for a selection inside the list.
					if (p.QuestsIndex >= 0 && p.QuestsIndex < p.Quests.Count)
					{
						string quest_desc = p.Quests[p.QuestsIndex].GetDescription();
						
						game.DrawTextToRegion(scr, quest_desc, "QuestDescription", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.Bottom | AlignFlags.WrapText, 0.8f);
					}

					game.SpriteEnd();
				}
			    
                if (p.ShowInfoTab == 1)
				{
					// Player info list

					Vector2 origin = new Vector2(0, 0);
					Vector2 vsa = game.GetVirtualScreenSize();

					FRectangle [] item_pos_src = new FRectangle[4];
					// Row rectangles for the four standings slots, Player0 to Player3.
					item_pos_src[0] = scr.GetRegion("Player0").GetRectangle(origin, vsa, scr);
					item_pos_src[1] = scr.GetRegion("Player1").GetRectangle(origin, vsa, scr);
					item_pos_src[2] = scr.GetRegion("Player2").GetRectangle(origin, vsa, scr);
					item_pos_src[3] = scr.GetRegion("Player3").GetRectangle(origin, vsa, scr);

					// Item regions are taken relative to row 0 and added back onto each row's
					// rectangle, so a layout drawn once against row 0 repeats on every row.
					FRectangle number_pos_src = scr.GetRegion("Number").GetRectangle(origin, vsa, scr) - item_pos_src[0];
					FRectangle name_pos_src = scr.GetRegion("Name").GetRectangle(origin, vsa, scr) - item_pos_src[0];
					FRectangle wealth_pos_src = scr.GetRegion("Wealth").GetRectangle(origin, vsa, scr) - item_pos_src[0];
					
					FRectangle ship_pos_src = scr.GetRegion("Ship").GetRectangle(origin, vsa, scr) - item_pos_src[0];
					FRectangle artefact0_pos_src = scr.GetRegion("Artefact0").GetRectangle(origin, vsa, scr) - item_pos_src[0];
					FRectangle artefact1_pos_src = scr.GetRegion("Artefact1").GetRectangle(origin, vsa, scr) - item_pos_src[0];
					FRectangle artefact2_pos_src = scr.GetRegion("Artefact2").GetRectangle(origin, vsa, scr) - item_pos_src[0];
					
					game.SpriteBegin();

					game.DrawScreen(game.GetVirtualScreenRectangle(), scr, (AtGame.EnableRegion) null, blend);
					game.DrawButton(scr, "button_ok", "ButtonOk", Color.White);
					
					game.DrawTextButton(scr, "button_trade", game.texts["PlayerInfoQuests"], "QuestsLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
					game.DrawTextButton(scr, "button_trade_p", game.texts["PlayerInfoInfo"], "InfoLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
					game.DrawTextButton(scr, "button_trade", game.texts["PlayerInfoGoal"], "GoalLabel", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter, 1.2f);
					
					Color c = game.GetFontColor(TextColor.Normal);

					int i = 0;
                    // Shows at most four players, in the order ValidHumanPlayers gives them.
                    foreach (HumanPlayer x in (new ValidHumanPlayers(game.match)))
					{
                        // Display max 4

                        if (i >= 4)
                            break;

	                    // Ship position for this row, built from the row-0 offset.
	                    var orig = ship_pos_src + item_pos_src[i];
	                    
						var ship_icon = game.GetIcon(x.MapIcon);
						var ship_src = ship_icon.ComputeFRectangle(ship_icon.TextureHandle.Width, ship_icon.TextureHandle.Height);
						game.SpriteDraw(ship_icon.TextureHandle, orig, ship_src, Color.White, SpriteEffect.Normal, 0);

						// The mask is multiplied over the ship in the player's colour, as on the
						// map.
						if (!string.IsNullOrEmpty(x.MapIconMask))
						{
							var mask_icon = game.GetIcon(x.MapIconMask);
							var mask_src = mask_icon.ComputeFRectangle(mask_icon.TextureHandle.Width, mask_icon.TextureHandle.Height);
							game.SpriteDraw(mask_icon.TextureHandle, orig, mask_src, x.MapIconMaskColor, SpriteEffect.Multiply, 0);
						}

						game.DrawTextToRectangle((1 + i).ToString(), number_pos_src + item_pos_src[i], game.game_font, text_scale, text_scale, c, AlignFlags.Left | AlignFlags.VCenter, 1.2f);
						game.DrawTextToRectangle(x.Name, name_pos_src + item_pos_src[i], game.game_font, text_scale, text_scale, c, AlignFlags.Left | AlignFlags.VCenter, 0.8f);
						game.DrawTextToRectangle(x.Wealth.ToString(), wealth_pos_src + item_pos_src[i], game.game_font, text_scale, text_scale, c, AlignFlags.Left | AlignFlags.VCenter, 0.8f);
						
						// ArtefactMask bits 1, 2 and 4 pick the found or the "_nf" icon for
						// artefacts 0, 1 and 2.
						game.DrawIconToRectangle((x.ArtefactMask & 1) != 0 ? "artefact_0" : "artefact_0_nf", artefact0_pos_src + item_pos_src[i], c, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
						game.DrawIconToRectangle((x.ArtefactMask & 2) != 0 ? "artefact_1" : "artefact_1_nf", artefact1_pos_src + item_pos_src[i], c, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
						game.DrawIconToRectangle((x.ArtefactMask & 4) != 0 ? "artefact_2" : "artefact_2_nf", artefact2_pos_src + item_pos_src[i], c, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
						
						i++;
					}

					game.SpriteEnd();
				}
			}
		}

		/// <summary>
		/// Draws the HUD frame and, for the local human player, the minimap, wealth, money,
		/// movement left, cargo slots, attack levels, artefacts and the main buttons.
		/// </summary>
		private void DrawGameScreen()
		{
			const int text_scale = 2;
			SpriteBatch sb = game.spriteBatch;
			GraphicsDevice device = game.GraphicsDevice;

			Screen scr = game.GetScreen("Game");
			HumanPlayer human_player = GetLocalPlayer();

			game.SpriteBegin();
			game.DrawScreen(game.GetVirtualScreenRectangle(), scr);
			game.SpriteEnd();

			Color text_color = game.GetFontColor(TextColor.Normal);
			
			if (scr != null && human_player != null)
			{
				// The minimap is drawn only when the screen has a MiniMap region.
				BaseRegion br = scr.GetRegion("MiniMap");
				if (br != null)
				{
					// Region rectangle in virtual-screen pixels, into which the whole minimap is
					// stretched.
					var rmini = br.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), scr);
					{
						game.SpriteBegin();
						// Source 0..1 is the whole render target, in the same normalised form
						// SpriteDraw uses elsewhere.
						game.SpriteDraw(rt_minimap, rmini, new FRectangle(0, 0, 1, 1), Color.White);
						game.SpriteEnd();
					}
				}

				game.SpriteBegin();

				game.DrawTextToRegion(scr, human_player.Wealth.ToString(), "Wealth", game.game_font, text_scale, text_scale, text_color, AlignFlags.Right | AlignFlags.VCenter, 1.0f);
				game.DrawTextToRegion(scr, human_player.Money.ToString(), "Money", game.game_font, text_scale, text_scale, text_color, AlignFlags.Right | AlignFlags.VCenter, 1.0f);
				
				DrawNumberToRegion(scr, "Cargo", human_player.Cargo);

                // Movement speed

                int speed = human_player.GetSpeed();
                // One wind icon per remaining tile move, in regions Speed_0 upward.
                int moves_used = human_player.TileMovesInThisTurn;
                int moves_left = speed - moves_used;

                for (int i = 0; i < moves_left; i++)
                {
                    game.DrawIconToRegion(scr, "wind_small", string.Format("Speed_{0}", i), Color.White, AlignFlags.Fill);
                }
				
				// Cargo slots fill in goods order and then empty slots up to capacity: goods 2, 1,
				// 0 with cargo 5 give two good0, one good1 and two empty slots.
				int cx = 0;
				for (int i = 0; i < human_player.Goods[0]; i++)
					game.DrawIconToRegion(scr, "good0_small", string.Format("Cargo_{0}", cx++), Color.White, AlignFlags.Fill);
				for (int i = 0; i < human_player.Goods[1]; i++)
					game.DrawIconToRegion(scr, "good1_small", string.Format("Cargo_{0}", cx++), Color.White, AlignFlags.Fill);
				for (int i = 0; i < human_player.Goods[2]; i++)
					game.DrawIconToRegion(scr, "good2_small", string.Format("Cargo_{0}", cx++), Color.White, AlignFlags.Fill);

				// Empty slots fill the rest up to the Cargo capacity; if the goods already exceed
				// it, none are added.
				while (cx < human_player.Cargo)
					game.DrawIconToRegion(scr, "rect_small", string.Format("Cargo_{0}", cx++), Color.White, AlignFlags.Fill);

				// At most three attack levels are shown, each in the region named by its type
				// rather than its list index.
				for (int i = 0; i < Math.Min(3, human_player.Attacks.Count); i++)
				{
					game.DrawTextToRegion(scr, string.Format("{0}", human_player.Attacks[i].level), string.Format("Attack{0}", (int) human_player.Attacks[i].type), game.game_font, text_scale, text_scale, text_color);
				}
				
				// The artefact slots use bits 1, 2 and 4 of ArtefactMask, as in the standings.
				game.DrawIconToRegion(scr, (human_player.ArtefactMask & 1) != 0 ? "artefact_0" : "artefact_0_nf", "Artefact0", Color.White, AlignFlags.Fill);
				game.DrawIconToRegion(scr, (human_player.ArtefactMask & 2) != 0 ? "artefact_1" : "artefact_1_nf", "Artefact1", Color.White, AlignFlags.Fill);
				game.DrawIconToRegion(scr, (human_player.ArtefactMask & 4) != 0 ? "artefact_2" : "artefact_2_nf", "Artefact2", Color.White, AlignFlags.Fill);

				game.DrawButton(scr, "button_quest", "QuestButton", Color.White);
				game.DrawButton(scr, "button_menu", "MenuButton", Color.White);
				game.DrawButton(scr, "button_endturn", "EndTurnButton", Color.White);
				
				game.SpriteEnd();
			}
		}

		/// <summary>
		/// Player this machine controls: local gamer 0's tagged player in a network game, otherwise
		/// the match's single human player, otherwise the current player when human, which gives
		/// hot-seat play.
		/// </summary>
		public HumanPlayer GetLocalPlayer()
		{
			Match match = game.match;
			// NetIsOk decides network mode here, while GetFocusPlayer tests only whether a session
			// exists.
			if (game.NetIsOk)
			{
				// In network mode, play as local gamer 0
                NetworkGamer ng = game.ns.LocalGamers[0];
				return ng.Tag as HumanPlayer;
			}
			else if (match.single_human_player != null)
			{
				// A set single human player takes precedence over whoever's turn it is.
				return match.single_human_player;
			}
			else
				return match.GetCurrentPlayer() as HumanPlayer;
		}

		/// <summary>
		/// Player the camera and fog follow: local gamer 0's player whenever a session exists, the
		/// single human player if set, or the current player.
		/// </summary>
		public Player GetFocusPlayer()
		{
			Match match = game.match;
			Player focus_player = match.GetCurrentPlayer();
			// Any session object counts here, even one NetIsOk would reject.
			if (game.ns != null)
			{
				// In network mode, focus on local gamer 0
				NetworkGamer ng = game.ns.LocalGamers[0];				
				focus_player = ng.Tag as Player;
			}
			else if (match.single_human_player != null)
			{
				focus_player = match.single_human_player;
			}
			return focus_player;
		}

		/// <summary>
		/// Draws one frame in layers: the minimap target, then the map layers in one batch, then
		/// the HUD and dialogs on top. Later steps cover earlier ones, so reordering the calls
		/// changes what overlaps what.
		/// </summary>
		public override void Draw(GameTime gameTime)
		{
			Match match = game.match;

			double t = gameTime.TotalGameTime.TotalSeconds;
			double fps = 1.0 / (t - last_fps_t);
			last_fps_t = t;

			GraphicsDevice device = game.GraphicsDevice;

			SpriteBatch sb = game.spriteBatch;
			AtgFont font = game.menu_font;

			Player focus_player = GetFocusPlayer();
			HumanPlayer focus_human_player = focus_player as HumanPlayer;

			// The minimap is not refreshed while in port.
			if (match.state != Match.State.PlayerInPort)
				RenderMiniMap(focus_human_player);
			
			// Every map layer from here to the enemy-move banner shares this batch.
			game.SpriteBegin();

			RenderMap();
			RenderGraphicObjects(match.Map.Decorations);
			RenderIslands();
			RenderAnimatedTiles();
			RenderGraphicObjects(match.Map.Stains);

			RenderHumanPlayerHighlights(focus_human_player, false);
			RenderPorts(focus_human_player, true, false);

			// Ships are drawn in tile order so lower rows cover higher ones.
			var player_draw_list = new List<PlayerSortItem>();
			foreach (Player p in (new AlivePlayers(match)))
			{
				var psi = new PlayerSortItem();

				int pi_x, pi_y;
				p.GetTilePosition(out pi_x, out pi_y);
				// The key is row × 1000 + column: a ship on tile (5, 3) gets 3005 and a ship on
				// (6, 3) gets 3006, so the order holds while columns stay below about 1000.
				psi.sort_key = pi_y * 1000 + pi_x;
				
				// Monsters gain 2, so a monster on (5, 3) gets 3007 and draws after the ships on
				// tiles 5 and 6 of that row.
				if (p is Monster)
					psi.sort_key += 2;
				
				psi.player = p;
				player_draw_list.Add(psi);
			}
			// Ascending order, so the smallest key is drawn first.
			player_draw_list.Sort((psi1, psi2) => psi1.sort_key - psi2.sort_key);
			
			// Ships, then fast-move trails and port labels above them, then fog over all of these.
			RenderPlayers(focus_human_player, player_draw_list);
			RenderPlayerPaths();
			RenderPorts(focus_human_player, false, true);
			// Planned paths, the cursor and highlights on hidden tiles come after the fog so they
			// stay visible.
			RenderNewClouds(t, focus_human_player);			
			RenderHumanPlayerPaths(focus_human_player);
			RenderHumanPlayerHighlights(focus_human_player, true);

            // A non-human current player gets the enemy-move banner, except during a combat that
            // is not silent, which has its own screen.
            if (!Match.IsHumanPlayer(match.GetCurrentPlayer()))
			{
				// Silent combats show the banner instead of the combat screen.
				if ((match.state != Match.State.PlayerAttack) || match.combat.Silent)
				{
					RenderEnemyMove();
				}
			}

			game.SpriteEnd();
			
			// Special-character animation is off while the menu overlay is open and is switched
			// back on just before the menu is drawn.
			if (game.match.GameMenuActive)
			{
				// Disable special chars during menu overlay
				game.SpecialCharsAnimationEnabled = false;
			}

			// The HUD is drawn in its own batches after the map batch is closed.
			DrawGameScreen();
			
			HumanPlayer local_player = GetLocalPlayer();

			// The port dialog appears only on the machine of the local player whose turn it is.
			if (local_player == game.match.GetCurrentHumanPlayer() && match.state == Match.State.PlayerInPort)
			{
				DrawPlayerInPort();
			}
			
			// In a network game the combat screen is shown only to the two players in the fight;
			// locally it is shown whenever either side is a HumanPlayer.
			if (match.state == Match.State.PlayerAttack && match.combat.Silent == false)
			{
				if (game.NetIsOk)
				{
					if (match.combat.attacker == local_player || match.combat.victim == local_player)
						DrawAttackScreen();
				}
				else if ((match.combat.attacker as HumanPlayer != null) || (match.combat.victim as HumanPlayer != null))
				{
					DrawAttackScreen();
				}
			}
			else if (local_player != null && local_player.ShowInfo)
			{
				// The info screen is shown only when no non-silent combat is on.
				DrawPlayerInfoScreen();
			}

			// Messages, the game-over dialog and the menu come last, in that order, so each covers
			// the one before.
			if (game.match.PlayerMessages.Count > 0)
			{
				DrawPlayerControlMessage();
			}

			if (game.match.GameOver)
			{
				DrawGameOver();
			}

			// Restored here so the menu, and the next frame, animate normally.
			game.SpecialCharsAnimationEnabled = true;
			if (game.match.GameMenuActive)
			{
				DrawGameMenu(gameTime);
			}

			// Debug line per human player, 30 pixels apart from y 600.
			if (DebugShowAI)
			{
				int y = 600;
				game.SpriteBegin();
				foreach (HumanPlayer p in (new ValidHumanPlayers(game.match)))
				{
					FRectangle ri = new FRectangle(4, y, 500, 60);
					y += 30;

					game.DrawTextToRectangle(string.Format("{0} Wealth:{1} Money:{2} Goods:{3}/{4}/{5} Cargo:{6} Speed:{7} Attacks:{8}/{9}/{10}",
						p.Name, p.Wealth, p.Money, p.Goods[0], p.Goods[1], p.Goods[2], p.Cargo, p.Speed, p.Attacks[0].level, p.Attacks[1].level, p.Attacks[2].level), ri, game.debug_font, 2, 2, Color.LightSkyBlue, AlignFlags.Left | AlignFlags.Top, 0.75f);
				}
				game.SpriteEnd();
			}
		}

		/// <summary>
		/// Darkens everything drawn so far by multiplying a full-screen sprite whose colour moves
		/// from transparent white at blend 0 to the fade colour at blend 1 or more.
		/// </summary>
		public void FadeExistingGraphics(float blend)
		{
			Color transp = Global.Settings.BackgroundFadeColor;
			// With blend 0.5 and a fade colour of (128, 128, 128, 255) the colour becomes about
			// (191, 191, 191, 127), half of the full darkening.
			if (blend < 1)
				transp = Color.Lerp(new Color((byte)255, (byte)255, (byte)255, (byte) 0), transp, blend);

			game.SpriteBegin();
			
			// The rectangle covers 3840 × 1080 virtual pixels, more than the widest layout used
			// here.
			game.DrawIcon("white", new FRectangle(0, 0, 3840, 1080), transp, SpriteEffect.Multiply);
			
			game.SpriteEnd();
		}

		/// <summary>
		/// Darkens the screen by the full fade colour and then lets the game menu draw itself on
		/// top.
		/// </summary>
		public void DrawGameMenu(GameTime gt)
		{
			Color transp = Global.Settings.BackgroundFadeColor;

			game.SpriteBegin();
			
			game.DrawIcon("white", new FRectangle(0, 0, 3840, 1080), transp, SpriteEffect.Multiply);
			
			game.SpriteEnd();

			game_menu.Draw(gt);
		}

		/// <summary>
		/// Draws the end-of-game dialog over the dimmed screen, with a message for a tutorial, a
		/// win, a loss or a failed tutorial and a standings list of up to eight human players by
		/// wealth; the OK button fades in late.
		/// </summary>
		public void DrawGameOver()
		{
			const int text_scale = 2;

			// Fades in from GameOverStartTime like the other dialogs.
			float blend = game.GetDialogOpacity(game.match.GameOverStartTime);
			Color dialog_color = new Color((byte)255, (byte)255, (byte)255, (byte) (blend * 255));
			Color text_color = game.GetFontColor((byte) (blend * 255), TextColor.Normal);
			
			FadeExistingGraphics(blend);

			// The winner is looked up by WinnerId; a null result means no winner, shown as a
			// failed tutorial.
			Player p = game.match.GetPlayerById(game.match.WinnerId);

			bool player_won = false;

			// The victory screen is used only when the winner is human and plays on this machine.
			if (Match.IsHumanPlayer(p))
				player_won = game.IsLocalPlayer(p);
			
			// Both variants share the region names used below.
			Screen scr = game.GetScreen(player_won ? "GameOverVictory" : "GameOver");
			if (scr != null)
			{
				game.SpriteBegin();

				game.DrawScreen(game.GetVirtualScreenRectangle(), scr, (AtGame.EnableRegion) null, blend);

				game.DrawIconToRegion(scr, "popup_back", "InfoDialog", dialog_color, AlignFlags.FillKeepRatio);
				if (p != null)
					game.DrawIconToRegion(scr, p.Icon, "InfoDialogIcon", dialog_color, AlignFlags.FillKeepRatio);

				game.DrawTextToRegion(scr, "\uF000", "InfoDialogButton0", game.game_font, 0, 0, text_color);

				// Message choice goes in this order: no winner, tutorial, local win, then a loss
				// naming the winner.
				if (p == null)
				{
					game.DrawTextToRegion(scr, string.Format(game.GetText("TutorialFailed"), game.match.Turn), "InfoDialogMsg", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter);
				}
				else if (game.match.WinCondition.IsTutorial)
				{
					game.DrawTextToRegion(scr, string.Format(game.GetText("TutorialFinished"), p.Name, game.match.Turn), "InfoDialogMsg", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter);
				}
				else if (player_won)
				{
					game.DrawTextToRegion(scr, string.Format(game.GetText("PlayerWon"), p.Name, game.match.Turn), "InfoDialogMsg", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter);
				}
				else
				{
					game.DrawTextToRegion(scr, string.Format(game.GetText("PlayerLost"), p.Name, game.match.Turn), "InfoDialogMsg", game.game_font, text_scale, text_scale, text_color, AlignFlags.HCenter | AlignFlags.VCenter);
				}

				Vector2 origin = new Vector2(0, 0);
				Vector2 vsa = game.GetVirtualScreenSize();

				// Eight row rectangles; row 0 also serves as the reference for the item offsets.
				FRectangle [] item_pos_src = new FRectangle[8];
                for (int i = 0; i < 8; i++) 
				{
                    item_pos_src[i] = scr.GetRegion(string.Format("Player{0}", i)).GetRectangle(origin, vsa, scr);
				}

				// Item regions are made relative to row 0 and added back per row, as in the info
				// screen standings.
				FRectangle number_pos_src = scr.GetRegion("Number").GetRectangle(origin, vsa, scr) - item_pos_src[0];
				FRectangle name_pos_src = scr.GetRegion("Name").GetRectangle(origin, vsa, scr) - item_pos_src[0];
				FRectangle wealth_pos_src = scr.GetRegion("Wealth").GetRectangle(origin, vsa, scr) - item_pos_src[0];
				
				FRectangle ship_pos_src = scr.GetRegion("Ship").GetRectangle(origin, vsa, scr) - item_pos_src[0];
				FRectangle artefact0_pos_src = scr.GetRegion("Artefact0").GetRectangle(origin, vsa, scr) - item_pos_src[0];
				FRectangle artefact1_pos_src = scr.GetRegion("Artefact1").GetRectangle(origin, vsa, scr) - item_pos_src[0];
				FRectangle artefact2_pos_src = scr.GetRegion("Artefact2").GetRectangle(origin, vsa, scr) - item_pos_src[0];
				
				// Wealth-sorted order, so the row number is the placing.
				var all = game.match.GetWealthSortedHumanPlayers();
				int cnt = 0;
                foreach (var x in all)
				{
                    // Rows beyond the eighth are dropped.
                    if (cnt >= 8)
					{
						break; 
                    }

                    var orig = ship_pos_src + item_pos_src[cnt];
                    
					var ship_icon = game.GetIcon(x.MapIcon);
					var ship_src = ship_icon.ComputeFRectangle(ship_icon.TextureHandle.Width, ship_icon.TextureHandle.Height);
					game.SpriteDraw(ship_icon.TextureHandle, orig, ship_src, Color.White, SpriteEffect.Normal, 0);

					if (!string.IsNullOrEmpty(x.MapIconMask))
					{
						var mask_icon = game.GetIcon(x.MapIconMask);
						var mask_src = mask_icon.ComputeFRectangle(mask_icon.TextureHandle.Width, mask_icon.TextureHandle.Height);
						game.SpriteDraw(mask_icon.TextureHandle, orig, mask_src, x.MapIconMaskColor, SpriteEffect.Multiply, 0);
					}

					game.DrawTextToRectangle((1 + cnt).ToString(), number_pos_src + item_pos_src[cnt], game.game_font, 2, 2, text_color, AlignFlags.Left | AlignFlags.VCenter, 1.2f);
					game.DrawTextToRectangle(x.Name, name_pos_src + item_pos_src[cnt], game.game_font, 2, 2, text_color, AlignFlags.Left | AlignFlags.VCenter, 0.8f);
					game.DrawTextToRectangle(x.Wealth.ToString(), wealth_pos_src + item_pos_src[cnt], game.game_font, 2, 2, text_color, AlignFlags.Left | AlignFlags.VCenter, 0.8f);
					
					game.DrawIconToRectangle((x.ArtefactMask & 1) != 0 ? "artefact_0" : "artefact_0_nf", artefact0_pos_src + item_pos_src[cnt], dialog_color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
					game.DrawIconToRectangle((x.ArtefactMask & 2) != 0 ? "artefact_1" : "artefact_1_nf", artefact1_pos_src + item_pos_src[cnt], dialog_color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
					game.DrawIconToRectangle((x.ArtefactMask & 4) != 0 ? "artefact_2" : "artefact_2_nf", artefact2_pos_src + item_pos_src[cnt], dialog_color, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.FillKeepRatio);
					
					cnt++;
				}

				// The OK button stays hidden for 3.5 seconds of real time, then fades in over half
				// a second: 3.75 seconds gives an alpha of 127.
				double elapsed = game.RealTime - game.match.GameOverStartTime;
				byte button_alpha = 0;
				// Before 3.5 seconds the alpha stays 0.
				if (elapsed > 3.5)
				{
					button_alpha = (byte) (255.0f * Math.Min(1.0, (elapsed - 3.5) / 0.5));
				}
				game.DrawButton(scr, "button_ok", "ButtonOk", new Color(dialog_color.R, dialog_color.G, dialog_color.B, button_alpha));

				game.SpriteEnd();
			}
		}
		
		/// <summary>
		/// Shows an integer through the text helper below.
		/// </summary>
		public void DrawNumberToRegion(Screen scr, string region, int num)
		{
			DrawTextToRegion(scr, region, string.Format("{0}", num));
		}

		/// <summary>
		/// Draws text into a region of the given screen with the game font at scale 2 in the normal
		/// colour.
		/// </summary>
		public void DrawTextToRegion(Screen scr, string region, string text)
		{
			game.DrawTextToRegion(scr, text, region, game.game_font, 2, 2, game.GetFontColor(TextColor.Normal));
		}

		/// <summary>
		/// Binds a network session to the match: stores it, hooks its end events to a return to the
		/// main menu, and tags each gamer, in AllGamers order, with the human player at the same
		/// index.
		/// </summary>
		public void SetupNetworkGame(NetworkSession n)
		{
			game.ns = n;

			n.GameEnded += new EventHandler<GameEndedEventArgs>(GameEnded);
			n.SessionEnded += new EventHandler<NetworkSessionEndedEventArgs>(SessionEnded);

			// The valid human players are collected in order so gamer i is matched with player i.
			var human_players = new List<HumanPlayer>();

			foreach (HumanPlayer p in (new ValidHumanPlayers(game.match)))
			{
				human_players.Add(p);
			}

			// There must be at least as many human players as gamers, or the index runs past the
			// list.
			for (int i = 0; i < n.AllGamers.Count; i++)
			{
				var g = n.AllGamers[i];
				g.Tag = human_players[i];
			}
		}

		/// <summary>
		/// A game ended by the session returns to the main menu and keeps the session.
		/// </summary>
		private void GameEnded(object sender, GameEndedEventArgs e)
		{
			game.SwitchControlMode("MainMenu");
		}

		/// <summary>
		/// A closed session is dropped before leaving, so GetFocusPlayer and the debug view no
		/// longer use it.
		/// </summary>
		private void SessionEnded(object sender, NetworkSessionEndedEventArgs e)
		{
			game.ns = null;
			game.SwitchControlMode("MainMenu");
		}

		/// <summary>
		/// Starts the exploration theme, creates the minimap target for the current match, applies
		/// settings, and sets focus so the first camera moves go to the local ship.
		/// </summary>
		public override void Enter(GameTime gameTime)
		{
			SetActiveMusic("Exploration");
			// Needs game.match set already, since the minimap size comes from the map.
			CreateMinimap();

			game.ApplySettings();

			// With focus on, MoveView pulls the ship into the centre band before mouse scrolling
			// takes over.
			focus_view = true;
		}

		/// <summary>
		/// Stopping the cue also clears its name, so Enter restarts the music on return.
		/// </summary>
		public override void Leave(GameTime gameTime)
		{
			StopMusic();
		}

		/// <summary>
		/// Sets up the menu, a 32 × 32 shuffled table of values 0 to 3, and the map frame and fog
		/// textures.
		/// </summary>
		public GameControlMode(AtGame g) : base(g, "GameControlMode")
		{
			game_menu = new GameMenu(g);
			
            int bg_map_size = 32;
            DebugDisableFog = false;
			view_x = view_y = 0;

			Random rnd = new Random();
			// Filled with y & 3, so each value fills 8 rows, 256 cells; the swaps below move cells
			// around but keep those counts.
			random_bg_map = new int[bg_map_size, bg_map_size];
			for (int y = 0; y < bg_map_size; y++)
			{
				for (int x = 0; x < bg_map_size; x++)
				{
					random_bg_map[x, y] = y & 3;
				}
			}
			
			// 10000 random pair swaps mix the row pattern; a pair may be the same cell, which
			// leaves it unchanged.
			for (int i = 0; i < 10000; i++)
			{
				int x0 = rnd.Next(bg_map_size);
				int y0 = rnd.Next(bg_map_size);

				int x1 = rnd.Next(bg_map_size);
				int y1 = rnd.Next(bg_map_size);

				int t = random_bg_map[x0, y0];
				random_bg_map[x0, y0] = random_bg_map[x1, y1];
				random_bg_map[x1, y1] = t;
			}
			
			// Corner order must match the indices RenderMap uses: top-left, top-right,
			// bottom-left, bottom-right.
			map_corners = new Texture2D[]
			{
				game.LoadTexture2D("game/map/map_corner_0"),
				game.LoadTexture2D("game/map/map_corner_1"),
				game.LoadTexture2D("game/map/map_corner_2"),
				game.LoadTexture2D("game/map/map_corner_3")
			};

			map_borders = new Texture2D[]
			{
				game.LoadTexture2D("game/map/map_border_left"),
				game.LoadTexture2D("game/map/map_border_top"),
				game.LoadTexture2D("game/map/map_border_right"),
				game.LoadTexture2D("game/map/map_border_bottom")
			};

			map_cloud_mask = game.LoadTexture2D("game/map/cloud_mask");
			tex_white = game.LoadTexture2D("game/white");
		}
		
		/// <summary>
		/// Created in the constructor; Update opens it and Draw draws it while GameMenuActive is
		/// set.
		/// </summary>
		private GameMenu game_menu;

		/// <summary>
		/// Total game time in seconds at the last Update; 0 makes the first Update use dt 0.
		/// </summary>
		public double last_gt = 0.0f;
		/// <summary>
		/// Time of the previous Draw, used for the frame-rate figure.
		/// </summary>
		public double last_fps_t = 0.0f;

		/// <summary>
		/// Pairs a player with the draw-order key built in Draw.
		/// </summary>
		public class PlayerSortItem
		{
			public int sort_key;
			public Player player;
		}

		/// <summary>
		/// Orders by descending sort_key, the reverse of the comparison Draw passes to Sort.
		/// </summary>
		private static Comparison<PlayerSortItem> di = delegate(PlayerSortItem psi1, PlayerSortItem psi2)
		{
			return psi2.sort_key - psi1.sort_key;
		};

		/// <summary>
		/// 32 × 32 table of values 0 to 3 made by the constructor.
		/// </summary>
		protected int [,] random_bg_map = null;
		
		/// <summary>
		/// Signature of the line-printing lambdas in the debug overlays.
		/// </summary>
		private delegate void DrawStr(string s);
	}
}
