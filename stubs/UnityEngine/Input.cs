// Stand-in for Unity's Input (mouse only), fed by EngineLoop.Mouse: press, a few held frames moving to the end point, release.
using System.Collections.Generic;
namespace UnityEngine
{
    public static class Input
    {
        static readonly Queue<(int button, Vector3 position, int state)> steps = new Queue<(int, Vector3, int)>();
        static int button = -1, state;
        public static Vector3 mousePosition { get; private set; }
        public static bool GetMouseButtonDown(int b) => b == button && state == 0;
        public static bool GetMouseButton(int b) => b == button && state < 2;
        public static bool GetMouseButtonUp(int b) => b == button && state == 2;
        internal static void Press(int b, Vector3 from, Vector3 to)
        {
            steps.Enqueue((b, from, 0));
            for (int i = 1; i <= 5; i++) steps.Enqueue((b, Vector3.Lerp(from, to, i / 5f), 1));
            steps.Enqueue((b, to, 2));
        }
        /// <summary>
        /// Each call takes one queued step, and with none left no button reads as pressed, unlike
        /// Unity, which polls the device.
        /// </summary>
        internal static void Next()
        {
            button = -1;
            if (steps.Count > 0) { Vector3 p; (button, p, state) = steps.Dequeue(); mousePosition = p; }
        }
        internal static void Reset() { steps.Clear(); button = -1; mousePosition = default; }
    }
}
