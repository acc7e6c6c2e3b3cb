/*
 * Supplies a gamepad input layer that reports nothing: every button, thumbstick-direction, D-pad
 * and shoulder query returns false, and Clear and Update do nothing. Every member is virtual, so a
 * subclass can override only the inputs it supports and inherit false for the rest. Most inputs
 * are asked about in three forms: Pressed, Released, and a held form with no suffix (ButtonDown
 * for Buttons).
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace At
{
	public class AtBaseGamePad
	{
		/// <summary>
		/// Returns false unless a subclass overrides it.
		/// </summary>
		public virtual bool UsesPcControls()
		{
			return false;
		}

		public virtual void Clear()
		{
		}
		public virtual bool IsGuideVisible()
		{
			return false;
		}

		/// <summary>
		/// Empty here, so no input state is sampled or refreshed by this class.
		/// </summary>
		public virtual void Update()
		{
		}
		public virtual bool ButtonReleased(Buttons b)
		{
			return false;
		}
		public virtual bool ButtonPressed(Buttons b)
		{
			return false;
		}
		public virtual bool ButtonDown(Buttons b)
		{
			return false;
		}
		/// <summary>
		/// Each thumbstick direction has Pressed, Released and held forms, all false in this base.
		/// </summary>
		public virtual bool LeftThumbStickUpPressed
		{
			get{return false;}
		}
		public virtual bool LeftThumbStickDownPressed
		{
			get{return false;}
		}
		public virtual bool LeftThumbStickLeftPressed
		{
			get{return false;}
		}
		public virtual bool LeftThumbStickRightPressed
		{
			get{return false;}
		}
		public virtual bool LeftThumbStickUpReleased
		{
			get{return false;}
		}
		public virtual bool LeftThumbStickDownReleased
		{
			get{return false;}
		}
		public virtual bool LeftThumbStickLeftReleased
		{
			get{return false;}
		}
		public virtual bool LeftThumbStickRightReleased
		{
			get{return false;}
		}
		public virtual bool LeftThumbStickUp
		{
			get{return false;}
		}
		public virtual bool LeftThumbStickDown
		{
			get{return false;}
		}
		public virtual bool LeftThumbStickLeft
		{
			get{return false;}
		}
		public virtual bool LeftThumbStickRight
		{
			get{return false;}
		}
		/// <summary>
		/// The D-pad follows the same Pressed, Released and held pattern as the thumbstick, with
		/// every form false here.
		/// </summary>
		public virtual bool DPadDownPressed
		{
			get{return false;}
		}
		public virtual bool DPadUpPressed
		{
			get{return false;}
		}
		public virtual bool DPadLeftPressed
		{
			get{return false;}
		}
		public virtual bool DPadRightPressed
		{
			get{return false;}
		}
		public virtual bool DPadDownReleased
		{
			get{return false;}
		}
		public virtual bool DPadUpReleased
		{
			get{return false;}
		}
		public virtual bool DPadLeftReleased
		{
			get{return false;}
		}
		public virtual bool DPadRightReleased
		{
			get{return false;}
		}
		public virtual bool DPadDown
		{
			get{return false;}
		}
		public virtual bool DPadUp
		{
			get{return false;}
		}
		public virtual bool DPadLeft
		{
			get{return false;}
		}
		public virtual bool DPadRight
		{
			get{return false;}
		}
		public virtual bool LeftShoulderReleased
		{
			get{return false;}
		}
		public virtual bool LeftShoulderPressed
		{
			get{return false;}
		}
		public virtual bool RightShoulderReleased
		{
			get{return false;}
		}
		public virtual bool RightShoulderPressed
		{
			get{return false;}
		}
		/// <summary>
		/// Takes an attack number rather than a Buttons value, so any mapping from attack to button
		/// belongs to an overriding class; false here.
		/// </summary>
		public virtual bool AttackButtonReleased(int attack)
		{
			return false;
		}
	}
}
