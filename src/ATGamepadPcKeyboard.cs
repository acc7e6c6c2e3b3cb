/*
 * Presents the keyboard through the AtBaseGamePad interface, so code that asks about buttons,
 * thumbstick directions or attacks gets its answers from keys. Each query checks a primary key and
 * a secondary key and is true if either one matches. Pressed and released are one-frame edges
 * taken from the AtKeyboard snapshots, so Update must run once per frame before any query. While
 * IsGuideVisible() is true, the snapshots are emptied and not refreshed, so every query reads as
 * idle.
 */
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace At
{
    public class ATGamepadPcKeyboard : AtBaseGamePad
    {
        /// <summary>
        /// Holds the current and previous keyboard snapshots that every query below reads.
        /// </summary>
        AtKeyboard kb;
        /// <summary>
        /// Primary bindings for each button, attack slot and direction; the constructor assigns all
        /// of them.
        /// </summary>
        Keys KeyA, KeyB, KeyX, KeyY, KeyLs, KeyRs;
        Keys KeyAttack0, KeyAttack1, KeyAttack2;
        Keys KeyLeft, KeyRight, KeyUp, KeyDown;
        /// <summary>
        /// Secondary bindings; only A, B and RightShoulder are assigned, and the others keep their
        /// default value.
        /// </summary>
        Keys SecKeyA, SecKeyB, SecKeyX, SecKeyY, SecKeyLs, SecKeyRs;
        Keys SecKeyAttack0, SecKeyAttack1, SecKeyAttack2;
        Keys SecKeyLeft, SecKeyRight, SecKeyUp, SecKeyDown;
        Keys KeyGameMenu;

        /// <summary>
        /// Only the primary menu key is checked here; there is no secondary binding for it.
        /// </summary>
        public bool GameMenuKeyReleased()
        {
            return kb.KeyReleased(KeyGameMenu);
        }

        public ATGamepadPcKeyboard()
        {
            kb = new AtKeyboard();
        
            // Default Controlls
            KeyGameMenu = Keys.Escape;

            KeyA = Keys.A;
            KeyB = Keys.S;
            KeyX = Keys.D;
            KeyY = Keys.F;

            KeyLs = Keys.End;
            KeyRs = Keys.PageDown;

		    // The attack keys reuse the face-button keys: D is both X and attack 0, S is both B
		    // and attack 1, and A is both A and attack 2. One key press therefore reports both the
		    // button and the attack.
		    KeyAttack0 = Keys.D;
		    KeyAttack1 = Keys.S;
		    KeyAttack2 = Keys.A;

		    KeyLeft = Keys.Left;
		    KeyRight = Keys.Right;
		    KeyUp = Keys.Up;
		    KeyDown = Keys.Down;

            // Secondary "controll-less" Controlls
            SecKeyA = Keys.Enter;
            SecKeyB = Keys.Back;
            SecKeyRs = Keys.Tab;
        }

        public override bool UsesPcControls()
        {
            return true;
        }

        /// <summary>
        /// Empties the keyboard snapshots along with the base state, so no press or release carries
        /// over from before the clear.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            kb.Clear();
        }

        public override void Update()
        {
            base.Update();

            // When the guide is visible, both snapshots are set to empty and Update returns early.
            // Every key then reads up, and because the two snapshots are equal, no pressed or
            // released edge appears.
            if (IsGuideVisible())
            {
                kb.Clear();
                return;
            }
            //end special case for GuideVisible
            kb.Update();
        }

        /// <summary>
        /// Pressed is true only in the frame where the key goes down; for example, holding Up for
        /// three frames gives true, then false, then false.
        /// </summary>
        public override bool LeftThumbStickUpPressed { get { return kb.KeyPressed(KeyUp) || kb.KeyPressed(SecKeyUp); } }

        public override bool LeftThumbStickDownPressed { get { return kb.KeyPressed(KeyDown) || kb.KeyPressed(SecKeyDown); } }

        public override bool LeftThumbStickLeftPressed { get { return kb.KeyPressed(KeyLeft) || kb.KeyPressed(SecKeyLeft); } }

        public override bool LeftThumbStickRightPressed { get { return kb.KeyPressed(KeyRight) || kb.KeyPressed(SecKeyRight); } }

        /// <summary>
        /// Released is true only in the frame after the key comes up.
        /// </summary>
        public override bool LeftThumbStickUpReleased { get { return kb.KeyReleased(KeyUp) || kb.KeyReleased(SecKeyUp); } }
        public override bool LeftThumbStickDownReleased { get { return kb.KeyReleased(KeyDown) || kb.KeyReleased(SecKeyDown); } }
        public override bool LeftThumbStickLeftReleased { get { return kb.KeyReleased(KeyLeft) || kb.KeyReleased(SecKeyLeft); } }
        public override bool LeftThumbStickRightReleased { get { return kb.KeyReleased(KeyRight) || kb.KeyReleased(SecKeyRight); } }

        /// <summary>
        /// Held state comes from the current snapshot alone and stays true for as long as the key
        /// is down.
        /// </summary>
        public override bool LeftThumbStickUp { get { return kb.KeyDown(KeyUp) || kb.KeyDown(SecKeyUp); } }
        public override bool LeftThumbStickDown { get { return kb.KeyDown(KeyDown) || kb.KeyDown(SecKeyDown); } }
        public override bool LeftThumbStickLeft { get { return kb.KeyDown(KeyLeft) || kb.KeyDown(SecKeyLeft); } }
        public override bool LeftThumbStickRight { get { return kb.KeyDown(KeyRight) || kb.KeyDown(SecKeyRight); } }

		/// <summary>
		/// Only the four face buttons and the two shoulders are mapped; any other Buttons value
		/// returns false.
		/// </summary>
		public override bool ButtonDown(Buttons b)
		{
			switch (b)
			{
				case Buttons.A: return kb.KeyDown(KeyA) || kb.KeyDown(SecKeyA);
				case Buttons.B: return kb.KeyDown(KeyB) || kb.KeyDown(SecKeyB);
				case Buttons.X: return kb.KeyDown(KeyX) || kb.KeyDown(SecKeyX);
				case Buttons.Y: return kb.KeyDown(KeyY) || kb.KeyDown(SecKeyY);
				case Buttons.LeftShoulder: return kb.KeyDown(KeyLs) || kb.KeyDown(SecKeyLs);
				case Buttons.RightShoulder: return kb.KeyDown(KeyRs) || kb.KeyDown(SecKeyRs);
			}
			return false;
		}

		public override bool ButtonReleased(Buttons b)
		{
			switch (b)
			{
				case Buttons.A: return kb.KeyReleased(KeyA) || kb.KeyReleased(SecKeyA);
				case Buttons.B: return kb.KeyReleased(KeyB) || kb.KeyReleased(SecKeyB);
				case Buttons.X: return kb.KeyReleased(KeyX) || kb.KeyReleased(SecKeyX);
				case Buttons.Y: return kb.KeyReleased(KeyY) || kb.KeyReleased(SecKeyY);
				case Buttons.LeftShoulder: return kb.KeyReleased(KeyLs) || kb.KeyReleased(SecKeyLs);
				case Buttons.RightShoulder: return kb.KeyReleased(KeyRs) || kb.KeyReleased(SecKeyRs);
			}
			return false;
		}

        public override bool ButtonPressed(Buttons b)
        {
            switch (b)
            {
                case Buttons.A: return kb.KeyPressed(KeyA) || kb.KeyPressed(SecKeyA);
                case Buttons.B: return kb.KeyPressed(KeyB) || kb.KeyPressed(SecKeyB);
                case Buttons.X: return kb.KeyPressed(KeyX) || kb.KeyPressed(SecKeyX);
                case Buttons.Y: return kb.KeyPressed(KeyY) || kb.KeyPressed(SecKeyY);
                case Buttons.LeftShoulder: return kb.KeyPressed(KeyLs) || kb.KeyPressed(SecKeyLs);
                case Buttons.RightShoulder: return kb.KeyPressed(KeyRs) || kb.KeyPressed(SecKeyRs);
            }
            return false;
        }

        public override bool LeftShoulderReleased { get { return kb.KeyReleased(KeyLs) || kb.KeyReleased(SecKeyLs); } }
        public override bool LeftShoulderPressed { get { return kb.KeyPressed(KeyLs) || kb.KeyPressed(SecKeyLs); } }

        public override bool RightShoulderReleased { get { return kb.KeyReleased(KeyRs) || kb.KeyReleased(SecKeyRs); } }
        public override bool RightShoulderPressed { get { return kb.KeyPressed(KeyRs) || kb.KeyPressed(SecKeyRs); } }

        /// <summary>
        /// Slots 0 to 2 are mapped; any other slot returns false.
        /// </summary>
        public override bool AttackButtonReleased(int attack)
        {
            switch (attack)
            {
                case 0: return kb.KeyReleased(KeyAttack0) || kb.KeyReleased(SecKeyAttack0);
                case 1: return kb.KeyReleased(KeyAttack1) || kb.KeyReleased(SecKeyAttack1);
                case 2: return kb.KeyReleased(KeyAttack2) || kb.KeyReleased(SecKeyAttack2);
            }
            return false;
        }
    }
}
