// Stand-in for the Unity engine's UnityEngine module, which runs only inside the Unity editor and
// player: a plain script base class and a clock, so the model runs in a console host that calls
// Start and Update itself (see example/Program.cs).
namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        private static float _skipped;

        public static float realtimeSinceStartup => (float) Clock.Elapsed.TotalSeconds + _skipped;

        // Moves the clock on, so a test need not wait out a timeout.
        public static void Advance(float seconds) => _skipped += seconds;
    }
}
