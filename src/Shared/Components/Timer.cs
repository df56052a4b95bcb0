/*
 * Provides two app-wide heartbeat events driven by DispatcherTimers: Tick every 500 ms and
 * SlowTick every 10 s. Both fire on the dispatcher of the thread that first reads Instance.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Vlc.DotNet.Wpf;

namespace MediaPlayer.Shared.Components
{
    public sealed class Timer
    {
        private static readonly Lazy<Timer> Lazy =
            new Lazy<Timer>(() => new Timer());

        public static Timer Instance { get { return Lazy.Value; } }

        public event EventHandler<TickEventArgs> Tick;
        public event EventHandler<TickEventArgs> SlowTick;

        public static DateTime Time { get { return DateTime.Now; } }

        private Timer()
        {
            // Both timers start in the constructor, and nothing here stops them.
            var timerFast = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            timerFast.Tick += OnTick;
            timerFast.Start();

            var timerSlow = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(10000)
            };
            timerSlow.Tick += OnSlowTick;
            timerSlow.Start();
        }
        
        private static long GetTime()
        {
            // Ticks are 100 ns each, so dividing by TicksPerMillisecond (10,000) gives
            // milliseconds on the DateTime scale.
            return DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        }

        private void OnTick(object sender, EventArgs e)
        {
            Tick?.Invoke(this, new TickEventArgs());
        }

        private void OnSlowTick(object sender, EventArgs e)
        {
            SlowTick?.Invoke(this, new TickEventArgs());
        }

        public class TickEventArgs : EventArgs
        {
            /// <summary>
            /// Set when the args object is created, just before the handlers run.
            /// </summary>
            public DateTime Time = DateTime.Now;
        }
    }
}
