/*
 * Control mode for an offer screen with a buy button and a back button. Callers set BuyRestore and
 * LeaveRestore before switching here to decide where control goes afterwards; without
 * LeaveRestore, Back switches to "MainMenu". Buying opens a web page through the operating system
 * shell and asks the game to exit.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Diagnostics;

namespace At
{
    public class Upsell : ControlMode
    {

        /// <summary>
        /// Both are null after construction and stay so until a caller sets them.
        /// </summary>
        public Action BuyRestore;
        public Action LeaveRestore;

        public delegate void Action();

        public Upsell(AtGame g) : base(g, "Upsell")
        {
            this.BuyRestore = null;
            this.LeaveRestore = null;
        }

        #region Event Handlers

        public void Buy()
        {
            var ps = new ProcessStartInfo
            {
                FileName = "http://www.shop.example/ancient-trader/",
                UseShellExecute = true
            };
            // UseShellExecute lets the system open the web address in its default handler.
            Process.Start(ps);

            // The exit is only requested here; Update still runs BuyRestore after Buy returns.
            game.Exit();
        }

        #endregion Event Handlers

        #region ControlMode overrides

        public override void Update(GameTime gameTime)
        {
            // Check mouse buttons

            // Check for all the buttons on the screen if they have been clicked
            if (this.game.ButtonClicked("BuyButton"))
            {
                this.game.PlaySoundCue("MenuConfirmation");
                Buy();
                // Runs after Buy has already requested the game exit.
                if (BuyRestore != null)
                    BuyRestore();
            }
            if (this.game.ButtonClicked("ButtonBack"))
            {
                this.game.PlaySoundCue("MenuConfirmation");

                // Without a restore action, Back falls back to the main menu mode.
                if (LeaveRestore != null)
                    LeaveRestore();
                else
                    game.SwitchControlMode("MainMenu");
            }
        }

        public override void Draw(GameTime gameTime)
        {
            GraphicsDevice g = this.game.GraphicsDevice;
            SpriteBatch spriteBatch = this.game.spriteBatch;
            AtgFont menu_font = this.game.menu_font;

            this.game.SpriteBegin();
            Screen screen = this.game.GetScreen("Upsell");

            this.game.DrawScreen(this.game.GetVirtualScreenRectangle(), screen);

            Color hi = this.game.GetFontColor(TextColor.Normal);
            this.game.DrawTextButton(screen, "button_trade", this.game.GetText("Buy"), "BuyButton", this.game.game_font, 0, 0, Color.White, AlignFlags.VCenter | AlignFlags.HCenter, 1.2f, hi);

            this.game.DrawButton(screen, "button_back", "ButtonBack", Color.White);

            this.game.SpriteEnd();
        }

        public override void Enter(GameTime gameTime)
        {
        }

        public override void Leave(GameTime gameTime)
        {
        }

        #endregion
    }
}
