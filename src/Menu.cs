/*
 * Builds and runs tree-shaped menus for the game. A Menu holds an ordered list of MenuItems, and
 * each item either runs a handler or opens a child menu, whose parent link is set when the item is
 * added with +. BaseMenu is the control mode that drives one menu at a time through cur_menu. Each
 * Update picks the active item from mouse hover, skips disabled entries and lets that item handle
 * its own arrow buttons; a click runs the item's handler or descends into its child, and Back or
 * Cancel climbs to the parent or calls OnMenuExit at the root. Value items report changes through
 * the owning menu's Eval callback, which GameMenu uses to apply and save volumes, and Draw places
 * items into screen regions named "MenuItem"+index and "MenuItemValue"+index, so item order must
 * match the screen layout.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

namespace At
{
    /// <summary>
    /// One entry of a Menu; BaseMenu.Update checks on_select and child_menu independently on a
    /// click, so an item holding both would run its handler and then descend.
    /// </summary>
    public class MenuItem
    {
        /// <summary>
        /// Used by Menu.GetItemById and as the prefix of the item's arrow button names (id+"_left",
        /// id+"_right"); only the text-only constructor assigns it, the other constructors leave it
        /// null.
        /// </summary>
        public string id;
        // Custom menu items may use this flag as they want
        public bool flag;

        public string text;
        public double last_time_active;

        public MenuActionHandler on_select; // Perform this when selected (can be null)
        public Menu child_menu; // Create a new menu when selected (can be null)

        /// <summary>
        /// Disabled items are ignored for mouse hover, are never left active by BaseMenu.Update and
        /// are drawn in the disabled font colour.
        /// </summary>
        public bool disabled; // No selection for this item possible

        public MenuItem(string t)
        {
            this.flag = false;
            this.text = t;
            this.id = "";
            this.disabled = false;
        }

        public MenuItem(string t, MenuActionHandler h)
        {
            this.flag = false;
            this.text = t;
            this.last_time_active = 0;
            this.on_select = h;
            this.disabled = false;
        }

        public MenuItem(string t, Menu child)
        {
            this.flag = false;
            this.text = t;
            this.last_time_active = 0;
            this.child_menu = child;
            this.disabled = false;
        }

        public MenuItem(string t, MenuActionHandler h, bool dis)
        {
            this.flag = false;
            this.text = t;
            this.last_time_active = 0;
            this.on_select = h;
            this.disabled = dis;
        }

        public MenuItem(string t, Menu child, bool dis)
        {
            this.flag = false;
            this.text = t;
            this.last_time_active = 0;
            this.child_menu = child;
            this.disabled = dis;
        }

        /// <summary>
        /// Called by BaseMenu.Update once per frame, only for the active item and only after the
        /// selection for that frame is settled; the base version does nothing, so plain items react
        /// only to the click handled by BaseMenu.
        /// </summary>
        public virtual void HandleInput(AtGame game, Menu cur_menu)
        {
        }

        /// <summary>
        /// Called for each item whose screen has a "MenuItemValue"+index region, with that region's
        /// rectangle and the colour chosen from the disabled and active state; the base version
        /// draws nothing, so plain items show only their text.
        /// </summary>
        public virtual void Draw(AtGame game, FRectangle r, Color col, float scl)
        {

        }
    }

    /// <summary>
    /// A value from 0 to 100 changed in fixed steps by two arrow buttons whose names derive from
    /// id, drawn at the two ends of the item's value region.
    /// </summary>
    public class MenuItemPercent : MenuItem
    {
        public List<string> content;
        public int cur_index;
        int step;
        int value;

        public int GetValue()
        {
            return value;
        }

        public void SetValue(int v)
        {
            // Rounds up to a multiple of step with integer division: step 10 and v 43 give
            // (43+9)/10 = 5, so 50; v 40 gives 49/10 = 4, so 40. A step of zero makes this divide
            // by zero.
            value = ((v + step-1) / step) * step;
        }

        public MenuItemPercent(string item_id, string s, int step, int value) : base(s)
        {
            this.id = item_id;
            this.step = step;
            // step must be assigned before this call because SetValue divides by it.
            SetValue(value);
        }

        /// <summary>
        /// The arrow clicks are found by the button names that Draw registered; if both are clicked
        /// in one frame they cancel out unless clamping intervenes, e.g. at 0 with step 10: 0-10
        /// clamps to 0, then +10 gives 10.
        /// </summary>
        public override void HandleInput(AtGame game, Menu cur_menu)
        {
            int old_value = value;

            bool button_left = game.ButtonClicked(id + "_left");
            bool button_right = game.ButtonClicked(id + "_right");

            if (button_left)
            {
                value -= step;
                value = Math.Max(0, value);
            }

            if (button_right)
            {
                value += step;
                value = Math.Min(100, value);
            }

            // Eval and the sound fire only on an actual change, so pressing left at 0 is silent
            // and triggers no settings save.
            if (old_value != value)
            {
                if (cur_menu.Eval != null)
                    cur_menu.Eval(id);
                game.PlaySoundCue("MenuMovement");
            }
        }

        public override void Draw(AtGame game, FRectangle r, Color col, float scl)
        {
            // Both arrows are squares as tall as the region, at its left and right edges, while
            // the value text is centred across the whole region.
            FRectangle lar = new FRectangle(r.X, r.Y, r.Height, r.Height);
            FRectangle rar = new FRectangle(r.X + r.Width - r.Height, r.Y, r.Height, r.Height);

            game.DrawButtonToRect("left_arrow", id + "_left", lar, col, AlignFlags.VCenter | AlignFlags.HCenter);
            game.DrawButtonToRect("right_arrow", id + "_right", rar, col, AlignFlags.VCenter | AlignFlags.HCenter);

            game.DrawTextToRectangle(value.ToString() + "%", r, game.menu_font, 2, 2, col, AlignFlags.HCenter | AlignFlags.VCenter, scl);
        }

    }

    /// <summary>
    /// Picks one entry of content by index and shows the content_texts entry at the same index, so
    /// content_texts needs an entry for every index of content.
    /// </summary>
    public class MenuItemWithEnum : MenuItem
    {
        public List<string> content;
        public List<string> content_texts;
        public int cur_index;

        public MenuItemWithEnum(string item_id, string s, List<string> enum_values, List<string> enum_texts, int default_index) : base(s)
        {
            this.id = item_id;
            this.content = enum_values;
            this.content_texts = enum_texts;
            this.cur_index = default_index;
        }

        public override void Draw(AtGame game, FRectangle r, Color col, float scl)
        {
            FRectangle lar = new FRectangle(r.X, r.Y, r.Height, r.Height);
            FRectangle rar = new FRectangle(r.X + r.Width - r.Height, r.Y, r.Height, r.Height);

            game.DrawButtonToRect("left_arrow", id + "_left", lar, col, AlignFlags.VCenter | AlignFlags.HCenter);
            game.DrawButtonToRect("right_arrow", id + "_right", rar, col, AlignFlags.VCenter | AlignFlags.HCenter);

            game.DrawTextToRectangle(content_texts[cur_index], r, game.menu_font, 2, 2, col, AlignFlags.HCenter | AlignFlags.VCenter, scl);
        }

        public override void HandleInput(AtGame game, Menu cur_menu)
        {
            // The index wraps around; with n 3, left from 0 gives (-1+3)%3 = 2, and right from 2
            // gives 3%3 = 0. An empty content list makes the modulo throw DivideByZeroException.
            int n_index = cur_index;
            int n = content.Count;

            bool button_left = game.ButtonClicked(id + "_left");
            bool button_right = game.ButtonClicked(id + "_right");

            if (button_left)
                n_index = ((n_index - 1) + n) % n;
            if (button_right)
                n_index = (n_index + 1) % n;

            // Clicking left and right in the same frame returns to the old index, so no Eval and
            // no sound are triggered.
            bool moved = cur_index != n_index;

            cur_index = n_index;
            if (moved)
            {
                if (cur_menu.Eval != null)
                    cur_menu.Eval(id);
                game.PlaySoundCue("MenuMovement");
            }
        }
    }

    #region Menu

    //
    // Menu
    //
    public class Menu
    {
        /// <summary>
        /// Eval is called by value items with their id whenever their value changes; Enter is
        /// called by BaseMenu with "enter" right after this menu becomes current through a click on
        /// its parent item.
        /// </summary>
        public MenuEvent Eval;
        public MenuEvent Enter;

        public List<MenuItem> menu_items;
        /// <summary>
        /// Index into menu_items; BaseMenu.Update rewrites it every frame, and GameMenu.Enter
        /// resets the root's to 0.
        /// </summary>
        public int active_menu_item;

        /// <summary>
        /// When not empty, GameMenu.GetTitle shows this instead of its default title.
        /// </summary>
        public string OverrideMenuTitle;

        public Menu parent; // go back to this when user selects Back

        // Called by BaseMenu when this menu is entered. Can be overridden to do menu-specific actions.
        public virtual void OnEnter()
        {
        }

        public Menu()
        {
            this.active_menu_item = 0;
            this.menu_items = new List<MenuItem>();
        }

        //
        // What should happen when the menu is visible
        //
        public virtual void Update(GameTime gt)
        {
        }

        public virtual void Draw()
        {
        }

        // easier building of the menu
        public static Menu operator +(Menu m, MenuItem mi)
        {
            m.menu_items.Add(mi);
            if (mi.child_menu != null)
                mi.child_menu.parent = m;
            return m;
        }

        /// <summary>
        /// Returns 0 both when no item has the id and when the item is not an enum item, which is
        /// indistinguishable from the first entry being selected.
        /// </summary>
        public int GetEnumIndexById(string id)
        {
            MenuItem item = GetItemById(id);
            MenuItemWithEnum item_e = item as MenuItemWithEnum;
            if (item_e != null)
                return item_e.cur_index;
            return 0;
        }

        public string GetEnumValueById(string id)
        {
            MenuItem item = GetItemById(id);
            MenuItemWithEnum item_e = item as MenuItemWithEnum;
            if (item_e != null)
                return item_e.content[item_e.cur_index];
            return "";
        }

        /// <summary>
        /// Linear search over menu_items; with duplicate ids the first match wins, and null is
        /// returned when none matches.
        /// </summary>
        public MenuItem GetItemById(string id)
        {
            foreach (MenuItem mi in this.menu_items)
            {
                if (mi.id == id)
                    return mi;
            }
            return null;
        }

        /// <summary>
        /// Dims the screen with a multiply-blended white icon tinted by the fade colour, then draws
        /// the message dialog on top; the opacity from GetDialogOpacity(start_time) drives the
        /// tint, the dialog, the OK button and the text together.
        /// </summary>
        public void DrawMessage(AtGame game, string msg, double start_time)
        {
            float timeout_opacity = game.GetDialogOpacity(start_time);
            Color timeout_col = new Color((byte)255, (byte)255, (byte)255, (byte)(timeout_opacity * 255.0f));
            Color timeout_font_col = game.GetFontColor((byte)(timeout_opacity * 255.0f), TextColor.Normal);
            Color col = Global.Settings.BackgroundFadeColor;
            // While fading in, the tint is blended from white toward the fade colour, and since
            // multiplying by white changes nothing, the darkening grows with the opacity.
            if (timeout_opacity < 1)
                col = Color.Lerp(new Color(255, 255, 255, 0), col, timeout_opacity);
            game.DrawIcon("white", new FRectangle(0, 0, 3840, AtGame.VirtualScreenHeight), col, SpriteEffect.Multiply);
            // Display menu message to the user
            Screen screen = game.GetScreen("PlayerControlMessageBig");
            if (screen != null)
            {
                // If the dialog screen is not found the dimming is still drawn, only the dialog,
                // button and text are skipped.
                game.DrawScreen(game.GetVirtualScreenRectangle(), screen, "a", timeout_opacity);
                game.DrawButton(screen, "button_ok", "ButtonOk", timeout_col);
                game.DrawTextToRegion(screen, msg, "InfoDialogMsg", game.game_font, 2, 2, timeout_font_col, AlignFlags.HCenter | AlignFlags.VCenter | AlignFlags.WrapText);
            }

        }

    }

    /// <summary>
    /// Shows a screen scrolling upward from the moment it is entered and leaves after show_time or
    /// on Back by changing the cur_menu of the control mode named "MainMenu", so it is meant to sit
    /// as a child in that mode's menu tree.
    /// </summary>
    public class ScrollingScreen : Menu
    {
        AtGame game;
        string screen_name;
        double start_time;
        double show_time;
        string bottom_text_id;

        public override void OnEnter()
        {
            base.OnEnter();
            // The start time is reset on every entry, which restarts the scroll from the top.
            this.start_time = game.RealTime;
        }

        public ScrollingScreen(AtGame g, string scr, double st, string bt_id)
        {
            this.game = g;
            this.screen_name = scr;
            this.show_time = st;
            this.bottom_text_id = bt_id;
        }

        public override void Draw()
        {
            Screen screen = game.GetScreen(this.screen_name);
            if (screen != null)
            {
                double d = game.RealTime - this.start_time;

                Rectangle r = game.GetVirtualScreenRectangle();
                game.DrawButton(screen, "button_back", "ButtonBack", Color.White);
                // The back button is drawn before the offset is applied, so it stays fixed while
                // the screen moves up 60 units per unit of elapsed RealTime; e.g. d 2.5 shifts it
                // by 150.
                r.Y -= (int)(d * 60);
                game.DrawScreen(r, screen, 1f);
            }
        }

        public override void Update(GameTime gt)
        {
            bool button_back = game.ButtonClicked("ButtonBack");

            if (button_back || game.RealTime - this.start_time > this.show_time)
            {
                game.PlaySoundCue("MenuCancelation");
                MainMenu mm = game.GetControlMode("MainMenu") as MainMenu;
                mm.cur_menu = mm.cur_menu.parent;
            }
        }
    }

    /// <summary>
    /// A page viewer over a fixed list of screen names; Next and Prev clamp at the ends. With no
    /// menu items, BaseMenu draws none and Back or Cancel is handled by BaseMenu.
    /// </summary>
    public class MenuScreen : Menu
    {
        AtGame game;
        List<string> screens = new List<string>();
        int cur_screen;

        public override void OnEnter()
        {
            base.OnEnter();
            // Each entry restarts at the first page.
            this.cur_screen = 0;
        }

        public MenuScreen(AtGame g, params object[] args)
        {
            this.game = g;
            // Each argument is cast to string by the foreach, so a non-string argument throws
            // InvalidCastException.
            foreach (string o in args)
                this.screens.Add(o);
            this.cur_screen = 0;
            // Rejecting an empty list keeps index 0 valid for Draw.
            if (this.screens.Count == 0)
                throw new InvalidOperationException();
        }

        public override void Draw()
        {
            Screen screen = game.GetScreen(screens[this.cur_screen]);
            if (screen != null)
            {
                game.DrawScreen(game.GetVirtualScreenRectangle(), screen, "menu", 1f);
                game.DrawButton(screen, "button_next", "ButtonNext", Color.White);
                game.DrawButton(screen, "button_prev", "ButtonPrev", Color.White);
                game.DrawButton(screen, "button_cancel", "ButtonCancel", Color.White);
            }
        }

        public override void Update(GameTime gt)
        {
            bool button_next = game.ButtonClicked("ButtonNext");
            bool button_prev = game.ButtonClicked("ButtonPrev");

            if (button_next)
            {
                int ocur = this.cur_screen;
                // With 4 screens and cur_screen 3, Min(4, 3) keeps it at 3 and no sound plays.
                this.cur_screen = Math.Min(this.cur_screen + 1, this.screens.Count - 1);
                if (ocur != this.cur_screen)
                    game.PlaySoundCue("MenuMovement");
            }

            if (button_prev)
            {
                int ocur = this.cur_screen;
                this.cur_screen = Math.Max(this.cur_screen - 1, 0);
                if (ocur != this.cur_screen)
                    game.PlaySoundCue("MenuMovement");
            }
        }
    }
    #endregion Menu

    #region BaseMenu

    /// <summary>
    /// Control mode that hosts a menu tree; subclasses supply BuildMenu, the screen name, title,
    /// alignment and music name, and the root is built lazily on the first Enter.
    /// </summary>
    public class BaseMenu : ControlMode
    {
        /// <summary>
        /// At most one cue is held: StartMusic throws if one is already set, so Leave (which calls
        /// StopMusic) must run before the next Enter.
        /// </summary>
        Cue music;

        public Menu root_menu;
        public Menu cur_menu;

        public virtual string GetMusicName()
        {
            return "";
        }

        protected void StartMusic()
        {
            string name = GetMusicName();
            if (this.music != null)
                throw new InvalidOperationException();
            if (!string.IsNullOrEmpty(name))
            {
                // An empty or null music name means no music is started and music stays null.
                this.music = this.game.GetMusicCue(name);
                this.music.Play();
            }
        }

        protected void StopMusic()
        {
            if (this.music != null)
            {
                // AsAuthored lets the cue end as designed in the audio project instead of cutting
                // off immediately.
                this.music.Stop(AudioStopOptions.AsAuthored);
                this.music = null;
            }
        }

        public BaseMenu(AtGame g, string control_mode_name) : base(g, control_mode_name)
        {
        }

        public virtual string GetTitle()
        {
            return "";
        }

        public override void Update(GameTime gameTime)
        {
            // The current menu's own Update runs first on every frame, even for menus without
            // items such as MenuScreen and ScrollingScreen.
            this.cur_menu.Update(gameTime);
            // Menu specific
            if (this.cur_menu.menu_items.Count > 0)
            {
                int nsel = this.cur_menu.active_menu_item;
                int n = this.cur_menu.menu_items.Count;
                // Stays -1 unless the pointer is over an enabled item's label or value region;
                // with overlapping regions the highest index wins.
                int hover_index = -1;

                Screen screen = game.GetScreen(GetScreenName());

                if (screen != null)
                {
                    for (int i = 0; i < this.cur_menu.menu_items.Count; i++)
                    {
                        MenuItem mi = this.cur_menu.menu_items[i];
                        if (!mi.disabled)
                        {
                            BaseRegion r = screen.GetRegion("MenuItem" + i);
                            if (r != null)
                            {
                                FRectangle rect = r.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), screen);
                                if (this.game.MouseIn(rect.X, rect.Y, rect.Width, rect.Height))
                                    hover_index = i;
                            }
                            r = screen.GetRegion("MenuItemValue" + i);
                            if (r != null)
                            {
                                FRectangle rect = r.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), screen);
                                if (game.MouseIn(rect.X, rect.Y, rect.Width, rect.Height))
                                {
                                    hover_index = i;
                                }
                            }
                        }
                    }
                }

                // Selection follows the pointer only on frames where the mouse moved.
                if (game.MouseMoved())
                {
                    // Mouse moved, detect menu selection by mouse
                    if (hover_index != -1)
                    {
                        nsel = hover_index;
                    }
                }

                // Moves forward to the next enabled item, wrapping: with n 4, nsel 1 disabled and
                // item 2 enabled, (1+1)%4 gives 2. If every item is disabled, nsel stays
                // unchanged.
                if (this.cur_menu.menu_items[nsel].disabled)
                {
                    // Find first not disabled entry
                    for (int i = 0; i < n; i++)
                    {
                        int nv = (nsel + i) % n;
                        if (!this.cur_menu.menu_items[nv].disabled)
                        {
                            nsel = nv;
                            break;
                        }
                    }
                }

                this.cur_menu.active_menu_item = nsel;
                // Only the active item receives input, so its arrow buttons respond while those of
                // other items do not.
                this.cur_menu.menu_items[this.cur_menu.active_menu_item].HandleInput(game, cur_menu);

                // A click acts on nsel and only when the pointer is over some enabled item.
                if (game.MouseClickedL())
                {
                    // Mouse clicked, detect menu selection by mouse
                    if (hover_index != -1)
                    {
                        MenuItem mi = cur_menu.menu_items[nsel];
                        if (mi.on_select != null)
                        {
                            game.PlaySoundCue("MenuConfirmation");
                            mi.on_select();
                        }
                        if (mi.child_menu != null)
                        {
                            game.PlaySoundCue("MenuConfirmation");
                            // OnEnter runs before the switch and the Enter event after it, so
                            // Enter handlers see their menu already current; the settings menu
                            // uses this to reload its sliders.
                            mi.child_menu.OnEnter();
                            cur_menu = mi.child_menu;
                            if (cur_menu.Enter != null)
                                cur_menu.Enter("enter");
                        }
                    }
                }
            }
            // At the root there is no parent, so the subclass's OnMenuExit decides what leaving
            // means.
            if (this.game.ButtonClicked("ButtonBack") ||
                this.game.ButtonClicked("ButtonCancel"))
            {
                if (this.cur_menu.parent != null)
                {
                    this.game.PlaySoundCue("MenuCancelation");
                    this.cur_menu = cur_menu.parent;
                }
                else
                {
                    OnMenuExit();
                }
            }
        }

        public virtual void OnMenuExit()
        {
        }

        public virtual string GetScreenName() { return "MainMenu"; }

        public virtual AlignFlags GetTextAlignFlags()
        {
            return AlignFlags.Left | AlignFlags.VCenter;
        }

        public override void Draw(GameTime gameTime)
        {
            int pixel_size = 2;
            AtgFont menu_font = this.game.menu_font;

            this.game.SpriteBegin();
            // The current menu draws first, so for menus with items the screen and item text are
            // drawn over it.
            this.cur_menu.Draw();
            Color hi = this.game.GetFontColor(TextColor.Normal);
            Color normcol = this.game.GetFontColor(TextColor.Grey);
            Color disabled_col = this.game.GetFontColor(TextColor.Disabled);

            if (this.cur_menu.menu_items.Count > 0)
            {

                Screen screen = game.GetScreen(GetScreenName());
                if (screen != null)
                {
                    game.DrawScreen(game.GetVirtualScreenRectangle(), screen);
                    string menu_title = GetTitle();
                    game.DrawTextToRegion(screen, menu_title, "Title", game.menu_font, pixel_size, pixel_size, hi, GetTextAlignFlags());
                    game.DrawButton(screen, "button_cancel", "ButtonCancel", Color.White);
                    // The back button is shown only when there is a parent to return to.
                    if (this.cur_menu.parent != null)
                        game.DrawButton(screen, "button_back", "ButtonBack", Color.White);
                }

                for (int i = 0; i < this.cur_menu.menu_items.Count; i++)
                {
                    MenuItem mi = this.cur_menu.menu_items[i];
                    Color col;
                    // Colour priority is disabled, then active, then normal.
                    if (mi.disabled)
                        col = disabled_col;
                    else if (i == this.cur_menu.active_menu_item)
                        col = hi;
                    else
                        col = normcol;

                    BaseRegion r = screen.GetRegion("MenuItem" + i);
                    if (r != null)
                    {
                        FRectangle rect = r.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), screen);
                        game.DrawTextToRectangle(mi.text, rect, menu_font, pixel_size, pixel_size, col, GetTextAlignFlags(), 1f);
                        if (mi.flag)
                        {
                            // The flag icon is a square 75% of the row height, placed left of the
                            // text region and centred vertically; height 40 gives a 30 square at
                            // rect.X-30, rect.Y+5.
                            float scl = rect.Height * 0.75f;
                            FRectangle rf = new FRectangle(rect.X - scl, rect.Y + (rect.Height - scl) / 2, scl, scl);
                            game.DrawIconToRectangle("flag", rf, col, AlignFlags.FillKeepRatio);
                        }
                    }
                    r = screen.GetRegion("MenuItemValue" + i);
                    if (r != null)
                    {
                        FRectangle rect = r.GetRectangle(new Vector2(0, 0), game.GetVirtualScreenSize(), screen);
                        mi.Draw(game, rect, col, 1);
                    }
                }
            }
            this.game.SpriteEnd();
        }

        /// <summary>
        /// Music starts on every entry, while the menu tree is built only on the first.
        /// </summary>
        public override void Enter(GameTime gameTime)
        {
            StartMusic();
            if (this.root_menu == null)
                BuildMenu();
        }

        public override void Leave(GameTime gameTime)
        {
            StopMusic();
        }

        public virtual void BuildMenu() { }
    }
    #endregion BaseMenu

    #region GameMenu
    /// <summary>
    /// Pause menu shown during a match, with options to resume, view help pages, change volumes or
    /// quit to the main menu.
    /// </summary>
    public class GameMenu : BaseMenu
    {
        public override string GetScreenName() { return "GameMenu"; }
        public override string GetTitle()
        {
            if (String.IsNullOrEmpty(cur_menu.OverrideMenuTitle))
                return game.GetText("GameMenu");
            return cur_menu.OverrideMenuTitle;
        }

        public override AlignFlags GetTextAlignFlags()
        {
            return AlignFlags.Left | AlignFlags.VCenter;
        }

        public GameMenu(AtGame g) : base(g, "GameMenu")
        {
        }

        // The volumes, applied and saved as they change.
        public static Menu CreateSettingsMenu(AtGame game)
        {
            // The sliders hold percentages and the settings hold fractions; Enter reloads the
            // sliders from the settings (0.35 gives 35, rounded up to 40), and Eval writes back,
            // e.g. 70 becomes 0.7.
            Menu settings_menu = new Menu();
            MenuItemPercent mvol_slider = new MenuItemPercent("mvol", "Music volume", 10, (int)(game.CurrentSettings.MusicVolume * 50.0f));
            MenuItemPercent svol_slider = new MenuItemPercent("svol", "Sound volume", 10, (int)(game.CurrentSettings.SoundVolume * 50.0f));
            settings_menu += mvol_slider;
            settings_menu += svol_slider;
            // Runs each time the menu is entered through its parent item, so the sliders show the
            // current settings.
            settings_menu.Enter += (id) =>
            {
                mvol_slider.SetValue((int)(game.CurrentSettings.MusicVolume * 100.0f));
                svol_slider.SetValue((int)(game.CurrentSettings.SoundVolume * 100.0f));
            };
            // The changed item's id is ignored: both volumes are written back, applied and saved
            // together.
            settings_menu.Eval += (id) =>
            {
                game.CurrentSettings.MusicVolume = mvol_slider.GetValue() * 0.01f;
                game.CurrentSettings.SoundVolume = svol_slider.GetValue() * 0.01f;
                game.ApplySettings();
                game.SaveSettings();
            };
            return settings_menu;
        }

        // Special menu for in-game
        public override void BuildMenu()
        {
            Menu settings_menu = CreateSettingsMenu(game);


            // Help pages shown in this order by the page viewer.
            Menu help_menu = new MenuScreen(game, "Explore", "Trading", "Fighting", "Quests");

            Menu quit_menu = new Menu();
            quit_menu.OverrideMenuTitle = game.GetText("MenuAreYouSure");
            quit_menu += new MenuItem(game.GetText("MenuQuitYes"), OnReturnToMenu);
            // "No" returns to the parent through OnBack.
            quit_menu += new MenuItem(game.GetText("MenuQuitNo"), OnBack);

            // Entry Menu
            Menu m_menu = new Menu();
            m_menu += new MenuItem(game.GetText("GameMenuReturnToGame"), OnReturnToGame);
            m_menu += new MenuItem(game.GetText("HelpHowToPlay"), help_menu);
            m_menu += new MenuItem(game.GetText("HelpSettings"), settings_menu);
            m_menu += new MenuItem(game.GetText("GameMenuReturnToMain"), quit_menu);
            // Initially both the root and the current menu.
            this.root_menu = cur_menu = m_menu;

        }

        /// <summary>
        /// base.Enter builds the tree on first use; after that the current menu is always reset to
        /// the root's first item, so reopening starts at the top.
        /// </summary>
        public override void Enter(GameTime gameTime)
        {
            base.Enter(gameTime);
            cur_menu = this.root_menu;
            cur_menu.active_menu_item = 0;
            game.ApplySettings();
            game.ClearMouseState();
        }

        public override void Leave(GameTime gameTime)
        {
            base.Leave(gameTime);
            game.ApplySettings();
        }

        #region Event Handlers

        /// <summary>
        /// Relies on the current menu having a parent; it is used only from quit_menu, whose parent
        /// is the root.
        /// </summary>
        public void OnBack()
        {
            // Back to main menu
            cur_menu = cur_menu.parent;
        }

        /// <summary>
        /// Back or Cancel at the root resumes the match.
        /// </summary>
        public override void OnMenuExit()
        {
            OnReturnToGame();
        }

        /// <summary>
        /// In trial mode the exit goes through Upsell, with closures saying where control goes
        /// afterwards; the leave closure performs the same steps as the direct path, while the buy
        /// closure only switches to the main menu.
        /// </summary>
        public void OnReturnToMenu()
        {
            if (AtGame.IsTrialMode())
            {
                Upsell upsell;
                upsell = game.GetControlMode("Upsell") as Upsell;
                upsell.LeaveRestore = () =>
                {
                    game.match.GameMenuActive = false;
                    Leave(new GameTime());
                    game.SwitchToMainMenu();
                    game.match.End();
                };
                upsell.BuyRestore = () =>
                {
                    game.SwitchToMainMenu();
                };
                game.SwitchControlMode("Upsell");
            }
            else
            {
                // Clears the menu flag, leaves this mode (stopping music and applying settings),
                // switches to the main menu and then ends the match.
                game.match.GameMenuActive = false;
                Leave(new GameTime());
                game.SwitchToMainMenu();
                game.match.End();
            }        
        }

        /// <summary>
        /// Resumes by clearing the match's menu flag and calling Leave directly.
        /// </summary>
        public void OnReturnToGame()
        {
            game.match.GameMenuActive = false;
            Leave(new GameTime());
        }
        #endregion Event Handlers
    }
    #endregion gameMenu

}
