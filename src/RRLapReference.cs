/*
 * Builds a looping table of squared target speeds across one lap, then reads it back in km/h by
 * distance. Each cell is first capped at 240 km/h or the lowest corner limit it touches. Constrain
 * then bounds speed changes between neighbouring cells by the acceleration and braking constants.
 * Smoothing follows, and Constrain runs again.
 */
using UnityEngine;

namespace ZenneVik.RogueRacing {
    /// <summary>A reference lap speed profile for a circuit, built from
    /// the speed limits of its corners.</summary>
    public sealed class RRLapReference {
        public const float Acceleration = 2.4f;
        public const float Braking = 5f;
        readonly float[] squared;
        readonly float lap;
        readonly float step;

        public RRLapReference(TrackDef track) {
            lap = Mathf.Max(1, track.lap);
            // At least 256 cells, or about two distance units per cell on long laps. A lap of 1000
            // gives 500 cells of step 2. A lap of 300 gives 256 cells of about 1.17.
            int n = Mathf.Max(256, Mathf.CeilToInt(lap / 2f));
            step = lap / n;
            squared = new float[n];
            float[] offsets = { -1f, -0.5f, 0f, 0.5f, 1f };
            for (int i = 0; i < n; i++) {
                float limit = 240f;
                foreach (float offset in offsets) {
                    // Five samples half a cell apart let a corner shorter than one cell still cap
                    // it. Each sample is scaled to track length, shifted back by startOffset and
                    // wrapped, then rescaled to lap units to compare with corner entry and exit.
                    float d = Mathf.Repeat((i + offset) * step / lap * track.length + track.length - track.startOffset, track.length) / track.length * lap;
                    foreach (CornerDef corner in track.corners)
                        if (d >= corner.entry && d <= corner.exit) limit = Mathf.Min(limit, corner.max);
                }
                // Converted to m/s and squared, so that v² = v0² + 2as makes the acceleration
                // limit a fixed addition per cell.
                squared[i] = Mathf.Pow(limit / 3.6f, 2);
            }
            Constrain();
            for (int pass = 0; pass < 18; pass++) {
                float[] copy = (float[])squared.Clone();
                for (int i = 0; i < n; i++)
                    squared[i] = Mathf.Min(copy[i], (copy[(i + n - 1) % n] + 2f * copy[i] + copy[(i + 1) % n]) * .25f);
            }
            Constrain();
        }

        void Constrain() {
            int n = squared.Length;
            for (int pass = 0; pass < 4; pass++) {
                for (int i = 0; i < n; i++) {
                    int j = (i + 1) % n;
                    // With step 2, a cell may hold at most 9.6 more than the cell before it. Four
                    // passes each way let limits carry across the wrap from the last cell back to
                    // the first.
                    squared[j] = Mathf.Min(squared[j], squared[i] + 2 * Acceleration * step);
                }
                for (int i = n - 1; i >= 0; i--) {
                    int j = (i + 1) % n;
                    squared[i] = Mathf.Min(squared[i], squared[j] + 2 * Braking * step);
                }
            }
        }

        public float Speed(float distance) {
            float cell = Mathf.Repeat(distance, lap) / step;
            int a = Mathf.FloorToInt(cell) % squared.Length;
            // Interpolated in the squared domain before the square root, matching how the table
            // was built.
            return Mathf.Sqrt(Mathf.Lerp(squared[a], squared[(a + 1) % squared.Length], cell - Mathf.Floor(cell))) * 3.6f;
        }
    }
}
