using UnityEngine;

namespace ZenneVik.RogueRacing {
/// <summary>
/// The race minimap kept on the world's GameObject: the circuit seen from above, turned (never
/// mirrored) so the pit lane lies on the near, lower side, with the player's car marked.
/// </summary>
public class RRHoloMap : MonoBehaviour {
	const int W = 256, H = 160;
	TrackDef track;
	Texture2D texture;
	float angle, scale; Vector2 offset;
	public bool PitIsNearSide { get; private set; }
	/// <summary>Map pixel of a world point: turned by the map angle, then fitted into the texture.</summary>
	Vector2 Map(Vector3 p) {
		float c = Mathf.Cos(angle), s = Mathf.Sin(angle);
		return new Vector2(p.x * c - p.z * s, p.x * s + p.z * c) * scale + offset;
	}
	public void Prepare(TrackDef track) {
		this.track = track;
		// The turn takes the pit side direction at the start line to straight down the map.
		var side = track.PitSideDirection; angle = -Mathf.PI / 2 - Mathf.Atan2(side.z, side.x); scale = 1; offset = Vector2.zero;
		int samples = Mathf.Max(200, Mathf.CeilToInt(track.length * 2));
		var pit = RRPitRoute.Build(track, track.lap - track.PitEntryOffset, track.lap + track.PitExitOffset);
		Vector2 low = Map(track.At(0)), high = low;
		for(int i = 0; i < samples; i++) { var q = Map(track.At(i * track.lap / samples)); low = Vector2.Min(low, q); high = Vector2.Max(high, q); }
		foreach(var p in pit) { var q = Map(p); low = Vector2.Min(low, q); high = Vector2.Max(high, q); }
		// Uniform scale with an 8 pixel margin, centred.
		var size = high - low; scale = Mathf.Min((W - 16) / Mathf.Max(size.x, .01f), (H - 16) / Mathf.Max(size.y, .01f));
		offset = new Vector2(W, H) * .5f - (low + high) * .5f * scale;
		if(texture == null) texture = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = "Holo map" };
		texture.SetPixels32(new Color32[W * H]);
		foreach(var p in pit) Dot(Map(p), new Color(1, .75f, .1f));
		for(int i = 0; i < samples; i++) Dot(Map(track.At(i * track.lap / samples)), new Color(.2f, .85f, 1));
		Dot(Map(track.At(0)), Color.white);
		texture.Apply();
		PitIsNearSide = Map(track.At(0) + side * 6).y < Map(track.At(0)).y;
	}
	void Dot(Vector2 q, Color color) {
		for(int y = -1; y <= 1; y++) for(int x = -1; x <= 1; x++) {
			int px = Mathf.RoundToInt(q.x) + x, py = Mathf.RoundToInt(q.y) + y;
			if(px >= 0 && px < W && py >= 0 && py < H) texture.SetPixel(px, py, color);
		}
	}
	void OnGUI() {
		var game = GetComponent<RRGame>();
		if(texture == null || game == null || game.screen != "race" || game.world.simulation == null || game.world.simulation.track != track || game.world.displayed.Count == 0 || Event.current.type != EventType.Repaint) return;
		var matrix = GUI.matrix; GUI.matrix = Matrix4x4.identity;
		var area = new Rect(Screen.width - W - 24, 96, W, H);
		GUI.DrawTexture(area, texture);
		// Texture rows count upwards, GUI rows downwards.
		var car = Map(track.At(game.world.displayed[0]));
		GUI.Label(new Rect(area.x + car.x - 14, area.yMax - car.y - 10, 28, 20), "YOU");
		GUI.matrix = matrix;
	}
	void OnDestroy() { if(texture != null) Destroy(texture); }
}
}
