// Stand-in for the phone's System.Windows.Threading.DispatcherTimer: raises Tick every Interval on a
// background thread, one tick at a time, until stopped.
using System;
using System.Threading;

namespace System.Windows.Threading
{
    public class DispatcherTimer
    {
        private readonly object gate = new object();
        private Timer timer;

        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public void Start()
        {
            lock (gate)
            {
                if (timer == null)
                    timer = new Timer(OnTimer, null, Interval, Interval);
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                if (timer != null)
                    timer.Dispose();
                timer = null;
            }
        }

        private void OnTimer(object state)
        {
            // The lock keeps ticks apart and ends them before Stop returns, as on the phone's one UI
            // thread.
            lock (gate)
            {
                var handler = Tick;
                if (timer != null && handler != null)
                    handler(this, EventArgs.Empty);
            }
        }
    }
}
