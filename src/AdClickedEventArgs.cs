/*
 * Event data telling handlers which ad button was pressed; the action is set once at construction
 * and read-only afterwards.
 */
using System;
namespace DraleRel
{
	class AdClickedEventArgs : EventArgs
	{
		private ButtonAction _action;

		public enum ButtonAction
		{
			Close,
			CTA,
			Download,
			Replay,
			Mute,
			UnMute,
			Back
		}

		public AdClickedEventArgs(ButtonAction action)
		{
			this._action = action;
		}

		public ButtonAction Action
		{
			get
			{
				return this._action;
			}
		}
	}
}
