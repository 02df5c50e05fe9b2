/*
 * Event data with the play mode before and after a change; both values are set only by the
 * constructor.
 */
using System;

namespace Ixtarex.Engine
{
	public class PlayModeChangedEventArgs : EventArgs
	{
		public PlayModeChangedEventArgs (PlayMode previousPlayMode, PlayMode playMode)
		{
			PreviousPlayMode = previousPlayMode;
			PlayMode = playMode;
		}
		
		public PlayMode PreviousPlayMode {
			get;
			private set;
		}
		
		public PlayMode PlayMode {
			get;
			private set;
		}
	}
}
