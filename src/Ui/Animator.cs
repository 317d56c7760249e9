using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace SupportAgent.App
{
    /// <summary>One timer that advances every moving control it holds; it stops when none moves.</summary>
    public sealed class Animator
    {
        private const int FrameMs = 40;
        private readonly List<AnimatedControl> _controls = new List<AnimatedControl>();
        private readonly Timer _timer = new Timer { Interval = FrameMs };

        public Animator()
        {
            _timer.Tick += delegate { Step(); };
        }

        /// <summary>Holds the control and returns it, so a caller can keep it with its own type.</summary>
        public T Add<T>(T control) where T : AnimatedControl
        {
            _controls.Add(control);
            control.Disposed += delegate { _controls.Remove(control); };
            // A control that starts moving later (a printer set to work, a panel shown) wakes the timer again.
            control.Woken += delegate { if (control.Moving && !control.IsDisposed) _timer.Start(); };
            _timer.Start();
            return control;
        }

        internal bool Running { get { return _timer.Enabled; } }

        internal void Step()
        {
            var moving = _controls.Where(c => !c.IsDisposed && c.Moving).ToList();
            // With nothing moving (or every control gone with its form) the timer stops; a Wake starts it again.
            if (moving.Count == 0)
            {
                _timer.Stop();
                return;
            }
            foreach (var control in moving)
            {
                control.Phase += FrameMs / 1000.0;
                control.Invalidate();
            }
        }
    }
}
