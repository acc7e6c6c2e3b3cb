/*
 * Shows a named full-screen image with an OK button, then moves to another control mode when the
 * player responds: OK goes to NextControlMode and Cancel goes to PrevControlMode. Nothing in this
 * class sets Screen or the two mode names, so they must be assigned before the mode is used.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace At
{
    public class ShowScreen : ControlMode
    {
        public string Screen;
        public string NextControlMode, PrevControlMode;

        public ShowScreen(AtGame g)
            : base(g, "ShowScreen")
        {
        }

        public override void Update(GameTime gameTime)
        {
            bool clickedOk = game.ButtonClicked("ButtonOK");
            bool clickedCancel = game.ButtonClicked("ButtonCancel");

            // Both checks run on every frame. If both buttons register in the same frame, the
            // switch to PrevControlMode happens last.
            if (clickedOk)
                game.SwitchControlMode(NextControlMode);
            if (clickedCancel)
                game.SwitchControlMode(PrevControlMode);
        }

        public override void Draw(GameTime gameTime)
        {
            Screen screen = game.GetScreen(Screen);

            if (screen != null) {
                game.SpriteBegin();
                game.DrawScreen(game.GetVirtualScreenRectangle(), screen, "tutorial", 1f);
                game.DrawButton(screen, "button_ok", "ButtonOK", Color.White);
                game.SpriteEnd();
            }
        }

        public override void Enter(GameTime gameTime)
        {
        }

        public override void Leave(GameTime gameTime)
        {
        }
    }
}
