// Stand-in for Unity's Time: frame time advanced by EngineLoop.Frame, realtimeSinceStartup on the wall clock.
using System;
using System.Diagnostics;
using System.Threading;
namespace UnityEngine
{
    public static partial class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double last;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1;
        public static int captureFramerate { get; set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        internal static void Advance()
        {
            int rate = Application.targetFrameRate;
            if (captureFramerate <= 0 && rate > 0) { double wait = last + 1.0 / rate - clock.Elapsed.TotalSeconds; if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait)); }
            double now = clock.Elapsed.TotalSeconds;
            float dt = captureFramerate > 0 ? 1f / captureFramerate : (float)(now - last);
            last = now; frameCount++;
            unscaledTime += dt;
            deltaTime = Math.Min(dt, 1 / 3f) * timeScale; time += deltaTime;
        }
        internal static void Reset()
        {
            clock.Restart(); last = 0; time = deltaTime = unscaledTime = 0; frameCount = 0; timeScale = 1; captureFramerate = 0;
        }
    }
}
