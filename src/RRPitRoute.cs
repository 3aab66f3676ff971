/*
 * Builds pit lane paths as 121 points, from a point on the racing line to another. Two cubic
 * Bézier bends are joined by a straight run pushed sideways by an offset. The first overload takes
 * its ends and headings from the track and uses a 6-unit offset toward the pit side. Sample then
 * finds a point and heading by distance, using a matching array of cumulative lengths.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZenneVik.RogueRacing {
    public static class RRPitRoute {
        /// <summary>A smooth service lane from the racing line into the pit bay.</summary>
        public static List<Vector3> Build (TrackDef track, float entry, float exit) {
            return Build(track.At(entry, 0), track.At(exit, 0), track.Tangent(entry), track.Tangent(exit),
                track.PitSideDirection * 6f);
        }

        public static List<Vector3> Build (Vector3 a, Vector3 b, Vector3 entryHeading, Vector3 exitHeading, Vector3 side) {
            var path = new List<Vector3>();
            // The straight runs between points a quarter and three quarters along the chord, both
            // moved by side.
            Vector3 mid0 = Vector3.Lerp(a, b, 0.25f) + side, mid1 = Vector3.Lerp(a, b, 0.75f) + side;
            Vector3 chordDirection = (b - a).normalized;
            // Bend handles are one twelfth of the chord length.
            float handle = Vector3.Distance(a, b) / 12f;
            for (int i = 0; i <= 120; i++) {
                float u = i / 120f;
                // u below 0.25 drives the entry bend with t = u*4, and u above 0.75 drives the
                // exit bend. Between them the points lie on the straight. At u = 0.25 exactly the
                // straight returns mid0, which is where the entry bend ends, so the path stays
                // continuous.
                Vector3 p = u < 0.25f
                    ? Curve(a, a + entryHeading * handle, mid0 - chordDirection * handle, mid0, u * 4f)
                    : u > 0.75f
                        ? Curve(mid1, mid1 + chordDirection * handle, b - exitHeading * handle, b, (u - .75f) * 4f)
                        : Vector3.Lerp(mid0, mid1, (u - .25f) * 2f);
                path.Add(p);
            }
            return path;
        }

        static Vector3 Curve (Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t) {
            float u = 1 - t;
            return a * u * u * u + b * (3 * u * u * t) + c * (3 * u * t * t) + d * (t * t * t);
        }

        public static Vector3 Sample (List<Vector3> path, float[] lengths, float distance, out Vector3 tangent) {
            // lengths must ascend and align with path. For a distance not found, the complement
            // gives the first larger entry. Clamping to 1..Count-1 keeps a segment i-1..i
            // available, and InverseLerp pins distances outside the range to the end points.
            int i = System.Array.BinarySearch(lengths, distance);
            if (i < 0) i = ~i;
            i = Mathf.Clamp(i, 1, path.Count - 1);
            tangent = (path[i] - path[i - 1]).normalized;
            return Vector3.Lerp(path[i - 1], path[i], Mathf.InverseLerp(lengths[i - 1], lengths[i], distance));
        }
    }
}
