using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
/// <summary>
/// The permanent finish facility beyond the last pit bay: three podiums in a row beside the pit lane,
/// each with its own approach road from the lane to the foot of its ramp, and the ground kept free for them.
/// </summary>
public class RRFinishLayout {
	public Vector3[] podium = new Vector3[3];
	public List<Vector3>[] approaches = new List<Vector3>[3];
	public List<Vector3> reserved = new List<Vector3>();
	/// <summary>
	/// Approaches start at sample 90 of the finish pit route (the last bay). Podium k stands 8+9k along the
	/// lane and 4.5 (plus any push) out; its road leaves the lane in the gap before it and comes back to the
	/// ramp foot 4.95 further out. The row is pushed out in steps of 2 until everything 2 or more off the lane keeps 5 units from the road.
	/// </summary>
	public static RRFinishLayout Build(TrackDef track) {
		float join = track.finish + track.lap - track.PitEntryOffset;
		var route = RRPitRoute.Build(track, join, join + track.PitEntryOffset + track.PitExitOffset);
		Vector3 start = route[90], along = (route[90] - route[60]).normalized, side = track.PitSideDirection;
		int samples = Mathf.CeilToInt(track.length);
		var road = Enumerable.Range(0, samples).Select(i => track.At(i * track.lap / samples)).ToList();
		RRFinishLayout layout = null;
		for(float push = 0; push <= 40; push += 2) {
			layout = new RRFinishLayout();
			for(int k = 0; k < 3; k++) {
				float a = 8 + 9 * k, o = 4.5f + push;
				Vector3 P(float x, float y) => start + along * x + side * y;
				layout.podium[k] = P(a, o);
				var path = new List<Vector3> { start };
				foreach(var p in new[] { P(a - 6.5f, 0), P(a - 4.5f, 2), P(a - 4.5f, o + 2.95f), P(a - 2.5f, o + 4.95f), P(a, o + 4.95f) }) {
					// Points about every unit, so the road and the reserved ground follow the corners.
					var last = path[path.Count - 1]; int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(last, p)));
					for(int i = 1; i <= steps; i++) path.Add(Vector3.Lerp(last, p, i / (float)steps));
				}
				layout.approaches[k] = path;
				layout.reserved.AddRange(path);
				for(int i = 0; i <= 5; i++) layout.reserved.Add(layout.podium[k] + side * i);
			}
			if(!layout.reserved.Any(p => Vector3.Dot(p - start, side) >= 2 && road.Any(q => new Vector2(p.x - q.x, p.z - q.z).sqrMagnitude < 25))) break;
		}
		return layout;
	}
}
}
