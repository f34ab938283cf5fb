using System;
namespace DraleRel
{
	class AdPlayerStateEventArgs : EventArgs
	{
		public enum AdPlayerState
		{
			Idle, // Default
			LoadingVideo,
			VideoLoadComplete,
			StrartingPlayVideo,
			PlayingVideo,
			VideoEnded, // (Called when the actual video ends and postbundle should start)
			ShowingPostBungle,
			AdEnded, // internal ending state
			AdFailed
		}

		public AdPlayerStateEventArgs(AdPlayerState state)
		{
			State = state;
		}

		public AdPlayerState State
		{
			get;
			private set;
		}
	}
}
