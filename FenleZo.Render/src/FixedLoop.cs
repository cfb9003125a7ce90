using System;

namespace FenleZo.Render
{
    /// <summary>
    /// GameRoot's fixed-step loop. Advance(ms) adds real time and runs whole ticks at the Sim's
    /// rate (30 per second, the rate NpcViews assumes), then renders once with alpha = the fraction
    /// of the next tick already elapsed (0 = previous tick's state, 1 = current).
    /// </summary>
    public sealed class FixedLoop
    {
        public const int TICK_HZ = 30;
        public const double STEP_MS = 1000.0 / TICK_HZ;
        /// <summary>
        /// A longer frame (a hitch, a breakpoint) is cut to this, so at most 7 ticks catch up and
        /// the game does not spiral into ever-longer frames.
        /// </summary>
        public const double MAX_FRAME_MS = 250.0;

        readonly Action<float> _onTick;
        readonly Action<float> _onRender;
        double _accMs;
        bool _running;

        public long TickCount { get; private set; }
        public bool Running => _running;

        public FixedLoop(Action<float> onTick, Action<float> onRender)
        {
            _onTick = onTick;
            _onRender = onRender;
        }

        public void Start() { _accMs = 0.0; _running = true; }

        public void Stop() { _running = false; }

        public void Advance(double ms)
        {
            if (!_running) return;
            if (!(ms > 0.0)) ms = 0.0;          // negative or NaN frame time adds nothing
            if (ms > MAX_FRAME_MS) ms = MAX_FRAME_MS;
            _accMs += ms;
            const float dt = (float)(1.0 / TICK_HZ);
            while (_accMs >= STEP_MS)
            {
                _accMs -= STEP_MS;
                TickCount++;
                _onTick?.Invoke(dt);
                // A tick handler may stop the loop (scene teardown); the rest of the frame is dropped.
                if (!_running) return;
            }
            _onRender?.Invoke((float)(_accMs / STEP_MS));
        }
    }
}
