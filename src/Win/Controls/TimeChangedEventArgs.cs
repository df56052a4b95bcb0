/*
 * Event data carrying one time value, fixed at construction and read through NewTime.
 */
using System;

namespace MediaPlayer.Win.Controls
{
    public class TimeChangedEventArgs : EventArgs
    {
        public TimeChangedEventArgs(long newTime)
        {
            NewTime = newTime;
        }

        public virtual long NewTime { get; }
    }
}
