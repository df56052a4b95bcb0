/*
 * Event data that carries a new duration as a long.
 */
using System;


namespace MediaPlayer.Shared.Models {
	public class DurationChangedEventArgs : EventArgs {
		public DurationChangedEventArgs (long duration) {
			Duration = duration;
		}

		public virtual long Duration { get; }
	}
}
