/*
 * Event data naming one of a fixed set of tracking events, with an optional string value; both are
 * read-only after construction.
 */
using System;
namespace DraleRel
{
	class TPATEventArgs : EventArgs
	{
		private TPATname _event;
		private string _value;

		public enum TPATname
		{
			play_percentage,
			video_close,
			postroll_view,
			postroll_click,
			mute,
			unmute
		}

		public TPATEventArgs(TPATname ev)
		{
			this._event=ev;
		}

		public TPATEventArgs(TPATname ev,string value)
		{
			this._event = ev;
			this._value = value;
		}

		public TPATname Event
		{
			get
			{
				return this._event;
			}
		}

		/// <summary>
		/// Null when the event was built with the constructor that takes only the name.
		/// </summary>
		public string Value
		{
			get
			{
				return this._value;
			}
		}
	}
}
