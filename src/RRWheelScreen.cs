using System.Collections.Generic;
using UnityEngine;

namespace ZenneVik.RogueRacing {
/// <summary>
/// The race input device: the player's hand, REFRESH, PIT and a separate GO pedal on a flat screen.
/// The cockpit wheel rides with the car in front of the driver; the overhead wheel sits at the foot
/// of its own display camera. Clicks go through the display camera onto the screen's plane.
/// </summary>
public class RRWheelScreen : MonoBehaviour {
	public Transform assembly;
	public Camera displayCamera;
	RRGame game; Transform car; bool overhead; int layer;
	Renderer pitLamp;
	readonly List<Transform> cards = new List<Transform>();
	// Layout on the screen plane in wheel units (x right, y up): the frame the clean bounds cover,
	// REFRESH on the left, PIT on the right and the GO pedal hanging below the frame.
	static readonly Rect Frame = Rect.MinMaxRect(-.4f, -.04f, .4f, .3f), RefreshArea = Rect.MinMaxRect(-.4f, .05f, -.28f, .2f),
		PitArea = Rect.MinMaxRect(.28f, .05f, .4f, .2f), PedalArea = Rect.MinMaxRect(-.07f, -.45f, .07f, -.06f);
	// A card symbol at rest is scaled .11 x .17 (the card mesh spans ±.46 by ±.42); a raised card grows 1.6 times.
	const float CardW = .11f, CardH = .17f, Raise = 1.6f;

	public void Build(RRGame game, Transform car, bool overhead) {
		this.game = game; this.car = car; this.overhead = overhead;
		// Layer 8 is the player's car (hidden from mirrors); layer 10 is seen only by the overhead display camera.
		layer = overhead ? 10 : 8;
		if(!overhead) transform.SetParent(car, false);
		assembly = new GameObject("Wheel assembly").transform; assembly.SetParent(transform, false); assembly.gameObject.layer = layer;
		if(overhead) {
			displayCamera = new GameObject("Wheel display camera").AddComponent<Camera>(); displayCamera.transform.SetParent(transform, false);
			displayCamera.orthographic = true; displayCamera.orthographicSize = .6f; displayCamera.nearClipPlane = .01f; displayCamera.farClipPlane = 3;
			displayCamera.depth = 5; displayCamera.clearFlags = CameraClearFlags.Depth; displayCamera.cullingMask = 1 << layer;
			// Local y -.2 meets the bottom edge, so the pedal runs off the screen.
			assembly.localPosition = new Vector3(0, -.4f, 1);
			var map = game.GetComponent<RRHoloMap>(); if(map == null) map = game.gameObject.AddComponent<RRHoloMap>();
			map.Prepare(game.world.simulation.track);
		} else displayCamera = game.world.cameraMain;
		Panel("Wheel frame", Frame, .012f, new Color(.05f, .07f, .08f));
		Panel("REFRESH", RefreshArea, 0, new Color(.1f, .55f, .65f));
		pitLamp = Panel("PIT", PitArea, 0, Color.black);
		Panel("GO pedal", PedalArea, 0, new Color(.45f, .8f, .1f));
		Place();
	}
	Renderer Panel(string name, Rect area, float depth, Color color) {
		var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name = name; g.layer = layer;
		g.transform.SetParent(assembly, false); g.transform.localPosition = new Vector3(area.center.x, area.center.y, depth + .004f); g.transform.localScale = new Vector3(area.width, area.height, .008f);
		var r = g.GetComponent<Renderer>(); r.sharedMaterial = new Material(Shader.Find("Standard")) { color = color }; return r;
	}
	/// <summary>The cockpit screen stays .7 ahead of the driver's eye and .37 below it, square to the straight-ahead view, so looking around does not move it.</summary>
	void Place() {
		if(overhead || displayCamera == null) return;
		var view = Quaternion.LookRotation((car.forward + Vector3.down * .18f).normalized, Vector3.up);
		assembly.SetPositionAndRotation(displayCamera.transform.position + view * new Vector3(0, -.37f, .7f), view);
	}
	/// <summary>The player's racer while racing input is accepted: race screen, no modal or pause, not finished.</summary>
	Racer Player { get {
		if(game == null || game.sim == null || game.screen != "race" || !string.IsNullOrEmpty(game.modal) || game.paused || game.world.replayPresentation) return null;
		var player = game.sim.state.racers[0]; return player.finished > 0 ? null : player;
	} }
	bool Shown() {
		var world = game.world;
		return game.sim != null && game.screen == "race" && !world.replayPresentation && !world.ceremony && (world.view == 1) != overhead && (game.sim.state.tutorial || game.sim.state.racers[0].finished <= 0);
	}
	int HandCount => game.sim != null ? game.sim.state.racers[0].hand.Count : 0;
	/// <summary>Cards sit up to .108 apart and overlap more when the hand would overflow the .52 wide card area.</summary>
	static Rect CardRect(int i, int n, bool raised) {
		float step = n > 1 ? Mathf.Min(.108f, (.52f - .92f * CardW) / (n - 1)) : 0, s = raised ? Raise : 1, w = .92f * CardW * s, h = .84f * CardH * s;
		return new Rect((i - (n - 1) * .5f) * step - w / 2, (raised ? .28f : .075f) - h / 2, w, h);
	}
	/// <summary>The raised card is hit first, then the cards at rest from the top (last) one down.</summary>
	int CardAt(Vector2 p) {
		int n = HandCount, up = game.selectedCard;
		if(up >= 0 && up < n && CardRect(up, n, true).Contains(p)) return up;
		for(int i = n - 1; i >= 0; i--) if(CardRect(i, n, false).Contains(p)) return i;
		return -1;
	}
	/// <summary>
	/// A press at a point of the screen plane. Left on a card raises it and on the raised card plays it;
	/// right on a card keeps (locks) it or releases it. REFRESH redraws, PIT arms or disarms a stop, the
	/// pedal resolves the turn, and anywhere else lowers the raised card.
	/// </summary>
	public void Hit(Vector2 local, int button) {
		var player = Player; if(player == null) return;
		int card = CardAt(local);
		if(button == 1) { if(card >= 0) player.lockIndex = player.lockIndex == card ? -1 : card; return; }
		if(card >= 0) game.SelectCard(card);
		else if(RefreshArea.Contains(local)) game.sim.Refresh(player);
		else if(PitArea.Contains(local)) { if(player.pit == 0) player.pitArmed = !player.pitArmed; }
		else if(PedalArea.Contains(local)) game.Resolve();
		else game.selectedCard = -1;
	}
	/// <summary>A press at a GUI screen point (y down), cast through the display camera onto the screen plane.</summary>
	public void CleanClick(Vector2 screen, int button) {
		Place();
		var ray = displayCamera.ScreenPointToRay(new Vector3(screen.x, Screen.height - screen.y, 0));
		Hit(new Plane(-assembly.forward, assembly.position).Raycast(ray, out float distance) ? (Vector2)assembly.InverseTransformPoint(ray.GetPoint(distance)) : new Vector2(99, 99), button);
	}
	static Vector2[] Corners(Rect r) => new[] { r.min, r.max, new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMin) };
	/// <summary>GUI screen rect (y down) around the projection of a rect of the screen plane.</summary>
	Rect ScreenRect(Rect area) {
		Place(); float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
		foreach(var corner in Corners(area)) {
			var p = displayCamera.WorldToScreenPoint(assembly.TransformPoint(corner));
			x0 = Mathf.Min(x0, p.x); x1 = Mathf.Max(x1, p.x); y0 = Mathf.Min(y0, Screen.height - p.y); y1 = Mathf.Max(y1, Screen.height - p.y);
		}
		return Rect.MinMaxRect(x0, y0, x1, y1);
	}
	public Rect CleanBounds => ScreenRect(Frame);
	public Rect PedalBounds => ScreenRect(PedalArea);
	public Rect HandCardBounds(int index) => ScreenRect(CardRect(index, HandCount, false));
	/// <summary>Refused when any corner of the frame falls behind the display camera or off the screen, as when the driver looks 85° or more to the side.</summary>
	public bool SafeWheelProjection() {
		Place();
		foreach(var corner in Corners(Frame)) {
			var p = displayCamera.WorldToViewportPoint(assembly.TransformPoint(corner));
			if(p.z <= 0 || p.x < 0 || p.x > 1 || p.y < 0 || p.y > 1) return false;
		}
		return true;
	}
	void Update() {
		if(game == null) return;
		bool shown = Shown(); assembly.gameObject.SetActive(shown); if(overhead) displayCamera.enabled = shown;
		if(!shown) return;
		Place();
		var player = game.sim.state.racers[0]; int n = player.hand.Count;
		while(cards.Count < n) {
			var g = new GameObject("Card symbol " + cards.Count, typeof(MeshFilter), typeof(MeshRenderer)); g.transform.SetParent(assembly, false);
			var r = g.GetComponent<MeshRenderer>(); RRCardBody.Fit(r); r.sharedMaterial = new Material(Shader.Find("Standard"));
			foreach(var t in g.GetComponentsInChildren<Transform>()) t.gameObject.layer = layer;
			g.transform.localPosition = new Vector3(0, .075f, 0); g.transform.localScale = new Vector3(CardW, CardH, .01f); cards.Add(g.transform);
		}
		while(cards.Count > n) { Destroy(cards[cards.Count - 1].gameObject); cards.RemoveAt(cards.Count - 1); }
		// Cards ease to their places; later cards lie in front, the raised one in front of all.
		float k = 1 - Mathf.Exp(-Time.unscaledDeltaTime * 25);
		for(int i = 0; i < n; i++) {
			bool up = i == game.selectedCard; var area = CardRect(i, n, up); float s = up ? Raise : 1;
			cards[i].localPosition = Vector3.Lerp(cards[i].localPosition, new Vector3(area.center.x, area.center.y, up ? -.03f : -.002f * i), k);
			cards[i].localScale = Vector3.Lerp(cards[i].localScale, new Vector3(CardW * s, CardH * s, .01f), k);
			var card = Catalog.Card(player.hand[i]);
			cards[i].GetComponent<Renderer>().sharedMaterial.color = i == player.lockIndex ? Color.yellow : card.speed < 0 ? new Color(1, .24f, .25f) : card.art == "battery" ? new Color(.7f, 1, .08f) : new Color(.2f, .83f, 1);
		}
		// An armed stop lights the PIT key.
		pitLamp.sharedMaterial.color = player.pitArmed ? new Color(1, .55f, .05f) : new Color(.12f, .1f, .08f);
		if(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) CleanClick(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y), Input.GetMouseButtonDown(0) ? 0 : 1);
	}
	/// <summary>Records the keys where they show on screen (text only, no drawing of their own), disabled while input is refused.</summary>
	void OnGUI() {
		if(game == null || Event.current.type != EventType.Repaint || !assembly.gameObject.activeSelf || !Shown() || !SafeWheelProjection()) return;
		var player = game.sim.state.racers[0]; int n = player.hand.Count;
		var matrix = GUI.matrix; GUI.matrix = Matrix4x4.identity; bool was = GUI.enabled; GUI.enabled = Player != null;
		for(int i = 0; i < n; i++) {
			// An overlapped card shows from its left edge to the next card's.
			var r = i == game.selectedCard ? ScreenRect(CardRect(i, n, true)) : HandCardBounds(i);
			if(i != game.selectedCard && i + 1 < n) r.xMax = HandCardBounds(i + 1).x;
			GUI.Button(r, player.hand[i] + (i == player.lockIndex ? " · KEEP" : ""), GUIStyle.none);
		}
		GUI.Button(ScreenRect(RefreshArea), "REFRESH", GUIStyle.none);
		GUI.Button(ScreenRect(PitArea), player.pitArmed ? "PIT ARMED" : "PIT", GUIStyle.none);
		GUI.Button(PedalBounds, "GO", GUIStyle.none);
		GUI.enabled = was; GUI.matrix = matrix;
	}
}
}
