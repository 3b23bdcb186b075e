using System.Collections.Generic;
using System.Diagnostics;

namespace SpinnakerNET.GUI
{
    /// <summary>
    /// Frame rate over the last N frames, timed by a stopwatch that runs from construction.
    /// Frames may be marked on one thread and the rate read on another.
    /// </summary>
    internal class FrameRateCalculator
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly Queue<double> _frameTimes = new Queue<double>();
        private readonly int _windowSize;
        private readonly object _lock = new object();

        /// <param name="windowSize">Number of most recent frames the rate is averaged over (at least 2 are kept).</param>
        public FrameRateCalculator(int windowSize)
        {
            _windowSize = windowSize < 2 ? 2 : windowSize;
        }

        /// <summary>
        /// Marks one frame at the current time.
        /// </summary>
        public void UpdateFrameRate()
        {
            double now = GetElapsedTimeInMilliseconds();
            lock (_lock)
            {
                _frameTimes.Enqueue(now);
                while (_frameTimes.Count > _windowSize)
                {
                    _frameTimes.Dequeue();
                }
            }
        }

        /// <summary>
        /// Frames per second over the marked frames in the window; 0 until two frames are marked.
        /// </summary>
        public double GetFrameRate()
        {
            lock (_lock)
            {
                if (_frameTimes.Count < 2)
                {
                    return 0.0;
                }

                double first = _frameTimes.Peek();
                double last = 0.0;
                foreach (double time in _frameTimes)
                {
                    last = time;
                }

                double span = last - first;
                return span > 0.0 ? (_frameTimes.Count - 1) * 1000.0 / span : 0.0;
            }
        }

        /// <summary>
        /// Milliseconds since construction.
        /// </summary>
        public double GetElapsedTimeInMilliseconds()
        {
            return _stopwatch.Elapsed.TotalMilliseconds;
        }
    }
}
