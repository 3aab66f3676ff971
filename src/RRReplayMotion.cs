/*
 * Interpolates replay progress between stored samples and turns progress into a world pose. Sample
 * fits a cubic Hermite curve between two samples, with end slopes taken from the neighbouring
 * samples and clamped to the two sample values. Center smooths the track centreline, and Pose
 * offsets that centre sideways by lane along a smoothed heading.
 */
using UnityEngine;

namespace ZenneVik.RogueRacing {
    /// <summary>Continuous replay playback.  Sample data stays exact;
    /// playback reconstructs smooth progress and a road-following pose between samples.</summary>
    public static class RRReplayMotion {
        static float Slope (float left, float right, float leftTime, float rightTime) {
            // When the slopes differ in sign or either is zero, the slope is 0, keeping the curve
            // flat at a turning point.
            if (left * right <= 0) return 0;
            float a = 2 * rightTime + leftTime, b = rightTime + 2 * leftTime;
            // A harmonic mean weighted by the interval lengths. With both intervals 1 and slopes 2
            // and 4, the weights are 3 and 3, giving 6 / (1.5 + 0.75) ≈ 2.67.
            return (a + b) / (a / left + b / right);
        }

        public static float Sample (float before, float a, float b, float after,
            float beforeTime, float aTime, float bTime, float afterTime, float time) {
            float span = bTime - aTime;
            // A zero-length interval jumps straight to b.
            if (span <= .00001f) return b;
            float t = Mathf.Clamp01((time - aTime) / span);
            float chord = (b - a) / span;
            // A missing neighbour, with a time not strictly earlier or later, falls back to the
            // chord slope.
            float left = beforeTime < aTime ? Slope((a - before) / (aTime - beforeTime), chord, aTime - beforeTime, span) : chord;
            float right = afterTime > bTime ? Slope(chord, (after - b) / (afterTime - bTime), span, afterTime - bTime) : chord;
            float t2 = t * t, t3 = t2 * t;
            // The clamp keeps the result between a and b, so progress cannot overshoot a sample or
            // run backwards within an interval.
            return Mathf.Clamp((2 * t3 - 3 * t2 + 1) * a + (t3 - 2 * t2 + t) * span * left
                + (-2 * t3 + 3 * t2) * b + (t3 - t2) * span * right, Mathf.Min(a, b), Mathf.Max(a, b));
        }

        public static Vector3 Center (TrackDef track, float distance) {
            float step = .38f * track.lap / track.length;
            // A 1-2-1 weighted average of three centreline points. The offset of 0.38 is scaled by
            // lap over length.
            return (track.At(distance - step, 0) + track.At(distance, 0) * 2 + track.At(distance + step, 0)) * .25f;
        }

        public static void Pose (TrackDef track, float distance, float lane, out Vector3 position, out Vector3 tangent) {
            float width = .65f * track.lap / track.length;
            // The heading comes from smoothed centres on either side. If they nearly coincide, the
            // track's own tangent is used.
            tangent = (Center(track, distance + width) - Center(track, distance - width)).normalized;
            if (tangent.sqrMagnitude < .01f) tangent = track.Tangent(distance);
            // (-z, 0, x) is the heading turned 90° about the vertical axis. In Unity axes a
            // positive lane therefore lies to the left of travel.
            position = Center(track, distance) + new Vector3(-tangent.z, 0, tangent.x) * lane;
        }
    }
}
