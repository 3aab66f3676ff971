/*
 * Draws the post-race debrief screen, plus the race pause menu, an exit that restores the last
 * save, and the textures and animation for the settings cabinet. The podium and classification
 * rows pick a driver, while the lap arrows and clicks on the map or speed graph pass a race
 * distance to SelectTelemetry. The turn record at debriefTurn then drives the highlighted map
 * stroke, the graph marker and the detail panel. The fields debriefRace, debriefDriver, debriefLap
 * and debriefTurn are shared across frames and are reset whenever a new result id appears.
 */
namespace ZenneVik.RogueRacing {
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using UnityEngine;

public partial class RRGame : MonoBehaviour {

	void DebriefUI() {
		// A changed resultId marks a freshly finished race, so the driver, lap and turn selections
		// are cleared before anything reads them, and race distance 0 is selected.
		if (debriefRace != sim.state.resultId) { debriefRace = sim.state.resultId; debriefDriver = 0; debriefLap = 0; debriefTurn = -1; SelectTelemetry(0); }
		var panel = new Rect(35, 25, 1850, 1030);
		MachinedPanel(panel);
		Text(new Rect(65, 48, 850, 55), "RACE DEBRIEF", 38, Color.white);
		Text(new Rect(65, 103, 880, 35), sim.track.name + "  ·  " + sim.track.laps + " LAPS", 21, Color.cyan);
		// Returning straight after clearing the modal stops the rest of this frame's debrief from
		// drawing.
		if (IconButton(new Rect(1775, 45, 70, 70), 0, "Return to track", true)) { modal = ""; return; }
		// The highlights button is enabled only when more than one replay frame was recorded.
		if (Button(new Rect(1220, 55, 480, 65), "WATCH HIGHLIGHTS", sim.state.replayFrames != null && sim.state.replayFrames.Count > 1)) {
			WatchHighlights();
			return;
		}

		var results = sim.Results();
		var stage = new Rect(620, 155, 1215, 500);
		Panel(stage, .95f);
		// Podium, left-to-right: 2nd, 1st, 3rd.
		int[] ranks = { 1, 0, 2 };
		// These arrays are indexed by podium slot, so the centre slot for first place is taller
		// (300) and sits higher (160) than the two side slots.
		float[] left = { 70, 243, 416 }, top = { 195, 160, 195 }, height = { 265, 300, 265 };
		for (int p = 0; p < 3; p++) {
			int r = ranks[p];
			// With fewer than three results the missing slots are skipped; for example, two
			// results leave slot 2 (third place) empty.
			if (r >= results.Count) continue;
			Racer racer = results[r];
			float x = left[p], y = top[p], h = height[p];
			// The team index wraps by the livery count, so any team number maps to a livery.
			Color tc = world.liveries[racer.team % world.liveries.Count].accent;
			Rect(new Rect(x, y, 164, h), new Color(tc.r * .25f, tc.g * .25f, tc.b * .25f, .9f));
			Rect(new Rect(x, y, 164, 4), tc);
			// This compares references against the racer at debriefDriver, and a match draws a
			// cyan outline on the bottom and both sides.
			if (racer == sim.state.racers[debriefDriver]) {
				Rect(new Rect(x, y + h - 4, 164, 4), Color.cyan);
				Rect(new Rect(x, y, 4, h), Color.cyan);
				Rect(new Rect(x + 160, y, 4, h), Color.cyan);
			}
			Text(new Rect(x + 12, y + 8, 60, 70), (r + 1).ToString(), 54, tc);
			// The player's own racer uses the profile portrait, and the others use a portrait
			// picked by finishing index and team, each taken modulo 4.
			Profile own = racer.id == profile.id ? profile : null;
			GUI.DrawTexture(new Rect(x + 14, y + 40, 140, h - 78), own != null ? portraits.Get(own) : portraits.Get(r % 4, racer.team % 4), ScaleMode.ScaleToFit, true);
			Text(new Rect(x + 4, y + h - 38, 156, 32), racer.name, 21, Color.white, true);
			// The click is tested inline and consumed with Use, so later controls in this frame
			// ignore the same press.
			if (Event.current.type == EventType.MouseDown && new Rect(x, y, 164, h).Contains(Event.current.mousePosition)) {
				ChooseDebriefDriver(racer);
				Event.current.Use();
			}
		}
		Text(new Rect(75, 480, 505, 34), "CLASSIFICATION", 22, Color.cyan);
		// Rows start at fourth place and step 43 pixels; for example, fifth place (i = 4) is drawn
		// at y = 568.
		for (int i = 3; i < results.Count; i++) {
			var racer = results[i];
			float y = 525 + (i - 3) * 43;
			Color tc = world.liveries[racer.team % world.liveries.Count].accent;
			Rect(new Rect(70, y, 515, 40), racer == sim.state.racers[debriefDriver] ? new Color(.02f, .22f, .26f) : new Color(.07f, .1f, .12f));
			Rect(new Rect(70, y, 4, 40), tc);
			Text(new Rect(85, y + 6, 55, 30), (i + 1).ToString(), 21);
			Text(new Rect(140, y + 6, 235, 30), racer.name, 21, racer.id == profile.id ? Color.cyan : Color.white);
			Text(new Rect(380, y + 6, 190, 30), racer.dnf ? "DNF" : racer.cardsPlayed + " cards", 18, null, true);
			if (Event.current.type == EventType.MouseDown && new Rect(70, y, 515, 40).Contains(Event.current.mousePosition)) { ChooseDebriefDriver(racer); Event.current.Use(); }
		}
		Text(new Rect(75, 920, 500, 45), "Select a driver, then a track section or graph point.", 18);
		if (Button(new Rect(95, 982, 470, 52), sim.state.career ? "CONTINUE CHAMPIONSHIP" : "BACK TO GARAGE", true)) {
			// In career mode a pending story is shown before returning to the career screen.
			if (sim.state.career && RRStory.Pending(profile.run)) { OpenStory(); return; }
			Go(sim.state.career ? "career" : "modes");
			return;
		}

		Text(new Rect(650, 171, 600, 32), sim.state.racers[debriefDriver].name.ToUpper() + " · TELEMETRY", 24, Color.white);
		// Changing lap selects the distance where that lap starts; for example, moving to the
		// second lap (index 1) selects distance track.lap.
		if (Button(new Rect(1500, 169, 50, 38), "‹", debriefLap > 0)) { debriefLap--; SelectTelemetry(debriefLap * sim.track.lap); }
		Text(new Rect(1555, 169, 205, 38), "LAP " + (debriefLap + 1) + " / " + sim.track.laps, 21, null, true);
		if (Button(new Rect(1765, 169, 50, 38), "›", debriefLap < sim.track.laps - 1)) { debriefLap++; SelectTelemetry(debriefLap * sim.track.lap); }
		var history = DebriefHistory();
		// selected is null when debriefTurn is -1 or falls past the end of the history list.
		var selected = debriefTurn >= 0 && debriefTurn < history.Count ? history[debriefTurn] : null;
		var mapRect = new Rect(635, 216, 1185, 380);
		DrawDebriefMap(mapRect, history, selected);

		string[] legend = { "REFERENCE LINE", "BELOW TARGET", "NEAR TARGET", "ABOVE TARGET" };
		// The swatches come from SpeedInk at 0%, 100% and 120% of a 100 target, so they match the
		// colours used on the map and graph.
		Color[] shades = { new Color(.8f, .9f, .88f), SpeedInk(0, 100), SpeedInk(100, 100), SpeedInk(120, 100) };
		for (int i = 0; i < 4; i++) {
			float x = 665 + i * 290;
			TelemetryStroke(new Vector2(x, 623), new Vector2(x + 32, 623), shades[i], 4);
			Text(new Rect(x + 43, 609, 235, 30), legend[i], 17, shades[i]);
		}
		var graph = new Rect(690, 716, 1100, 107);
		Panel(new Rect(620, 667, 1215, 203), .95f);
		Text(new Rect(650, 676, 500, 27), "SPEED BY DISTANCE", 23, Color.white);
		Text(new Rect(1160, 677, 650, 27), "– –  FLOWING LAP TARGET        ━  ACTUAL SPEED", 16);
		DrawTelemetryGraph(graph, history, selected);

		Panel(new Rect(620, 882, 1215, 153), .96f);
		// Without a selected turn the frame ends here with a message, and no speed figures or
		// cards are drawn.
		if (selected == null) {
			Text(new Rect(660, 897, 1120, 115), "No telemetry recorded for this part of the race. Older saved races begin recording when resumed in this version.", 22, null, true);
			return;
		}
		// This distance, speed and target are computed the same way as the map marker and graph
		// marker, so all three agree.
		float distance = SelectedDistance(selected), actual = TelemetrySpeed(selected, distance), target = sim.ReferenceSpeed(distance);
		Text(new Rect(650, 896, 485, 34), "TURN " + selected.turn + "  ·  " + (selected.service ? "PIT SERVICE" : selected.recovery ? "RECOVERY" : "RACE PACE"), 23, Color.white);
		Text(new Rect(650, 938, 485, 36), "Actual " + actual.ToString("0") + "  /  Target " + target.ToString("0") + " km/h", 23, SpeedInk(actual, target));
		// The turn's range is shown as lap-local metres clamped to the lap; for example, with a
		// 1000 m lap on lap index 1, a turn from 900 to 1150 shows 0–150.
		Text(new Rect(650, 985, 485, 30), "Lap distance " + Mathf.Max(0, selected.start - debriefLap * sim.track.lap).ToString("0") + "–" + Mathf.Min(sim.track.lap, selected.end - debriefLap * sim.track.lap).ToString("0") + " m", 17);
		Text(new Rect(1160, 895, 635, 30), "CARDS PLAYED — IN ORDER", 20, Color.white);
		if (selected.cards.Count == 0) { Text(new Rect(1160, 947, 635, 60), "No cards played this turn.", 22, null, true); return; }
		var cards = new Rect(1150, 933, 655, 90);
		// Each card takes 210 pixels of scroll width, with a 640 minimum, so a long hand scrolls
		// sideways.
		playedScroll = GUI.BeginScrollView(cards, playedScroll, new Rect(0, 0, Mathf.Max(640, selected.cards.Count * 210), 69), false, false);
		for (int i = 0; i < selected.cards.Count; i++) RRCardPainter.Shared.DrawSummary(new Rect(i * 210, 0, 200, 67), Catalog.Card(selected.cards[i]), i + 1);
		GUI.EndScrollView();
	}

	Vector3 GuideLine(float distance) {
		// The signed angle between the tangents 25 m behind and 25 m ahead measures how sharply
		// the track bends here.
		float heading = Vector3.SignedAngle(sim.track.Tangent(distance - 25), sim.track.Tangent(distance + 25), Vector3.up);
		// A bend of 40° or more gives a full offset of magnitude 1, opposite in sign to the
		// heading; for example, 20° gives -0.5, and a straight gives 0.
		float offset = -Mathf.Sign(heading) * Mathf.Clamp01(Mathf.Abs(heading) / 40f);
		return sim.track.At(distance, offset);
	}
	/// <summary>
	/// The turn's midpoint is clamped into the displayed lap; for example, a turn from 950 to 1250
	/// on lap 0 with a 1000 m lap gives 1000.
	/// </summary>
	float SelectedDistance(TurnRecord turn) { return Mathf.Clamp((turn.start + turn.end) * .5f, debriefLap * sim.track.lap, (debriefLap + 1) * sim.track.lap); }
	/// <summary>
	/// Interpolates speed between the two samples around the distance; samples (100 m, 80) and (200
	/// m, 120) at 150 m give 100. An empty list gives 0, a distance past the last sample returns
	/// its speed, and a distance before the second sample clamps to the first speed.
	/// </summary>
	float TelemetrySpeed(TurnRecord turn, float distance) {
		if (turn.samples.Count == 0) return 0;
		for (int i = 1; i < turn.samples.Count; i++) {
			var previous = turn.samples[i - 1];
			var sample = turn.samples[i];
			if (distance <= sample.distance) return Mathf.Lerp(previous.speed, sample.speed, Mathf.InverseLerp(previous.distance, sample.distance, distance));
		}
		return turn.samples.Last().speed;
	}

	void Marker(Vector2 p, Color color, float radius = 8) {
		// The ring is 36 chords of 10° each, drawn dark and wide first and then coloured and thin,
		// so it reads on any background.
		for (int i = 0; i < 36; i++) {
			float a = i * Mathf.PI / 18, b = (i + 1) * Mathf.PI / 18;
			TelemetryStroke(p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, p + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius, new Color(.015f, .025f, .035f), 6);
			TelemetryStroke(p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, p + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius, color, 3);
		}
		Rect(new Rect(p.x - 2, p.y - 2, 4, 4), Color.white);
	}

	void DrawDebriefMap(Rect r, List<TurnRecord> history, TurnRecord selected) {
		// The map view component is added once and reused; a null texture from Get skips drawing
		// and click handling for this frame.
		if (debriefMap == null) debriefMap = gameObject.AddComponent<RRDebriefMapView>();
		var map = debriefMap.Get(world, r.width / r.height);
		if (map == null) return;
		GUI.DrawTexture(r, map, ScaleMode.StretchToFill);
		// Maps world x/z linearly into the rect using the track's bounds origin a and size, with
		// larger z drawn lower on screen.
		Vector2 Point(Vector3 world) { return new Vector2(r.x + (world.x - sim.track.a.x) / sim.track.size.x * r.width, r.y + (world.z - sim.track.a.y) / sim.track.size.y * r.height); }
		var track = sim.track;
		float bestDistance = float.MaxValue, bestLocalDistance = 0;
		Vector2 mouse = Event.current.mousePosition;
		// The mouse is projected onto 700 centreline segments and the nearest point is kept as a
		// lap-local distance; for example, a 3500 m lap gives 5 m segments.
		for (int i = 0; i < 700; i++) {
			float distance = i * track.lap / 700f;
			Vector2 a = Point(track.At(distance, 0)), b = Point(track.At(distance + track.lap / 700f, 0));
			// A near-zero segment length would divide by almost zero, so the segment start is used
			// instead.
			float amount = (b - a).sqrMagnitude < .001f ? 0 : Mathf.Clamp01(Vector2.Dot(mouse - a, b - a) / (b - a).sqrMagnitude);
			float d = Vector2.Distance(mouse, a + (b - a) * amount);
			if (d < bestDistance) { bestDistance = d; bestLocalDistance = distance + track.lap / 700f * amount; }
		}

		float start = debriefLap * track.lap, end = start + track.lap;
		foreach (var turn in history) {
			// Turns outside this lap and pit-service turns are not drawn on the map.
			if (turn.end < start || turn.start >= end || turn.service) continue;
			foreach (var segment in Segments(turn)) {
				float c0 = Mathf.Max(start, segment.Item1.distance), c1 = Mathf.Min(end, segment.Item2.distance);
				if (c1 <= c0) continue;
				// Each sample pair is subdivided at the same 700-per-lap resolution, with at least
				// one step.
				int steps = Mathf.Max(1, Mathf.CeilToInt((c1 - c0) / track.lap * 700));
				for (int i = 0; i < steps; i++) {
					float a0 = Mathf.Lerp(c0, c1, i / (float)steps), a1 = Mathf.Lerp(c0, c1, (i + 1f) / steps);
					Vector2 p0 = Point(track.At(a0, .65f)), p1 = Point(track.At(a1, .65f));
					Color shade = SpeedInk(TelemetrySpeed(turn, a0), sim.ReferenceSpeed(a0));
					// Three layers are drawn: a faint wide glow, a white underlay only for the
					// selected turn, and the speed-coloured core on top.
					TelemetryStroke(p0, p1, new Color(shade.r, shade.g, shade.b, .18f), 11);
					if (turn == selected) TelemetryStroke(p0, p1, Color.white, 7);
					TelemetryStroke(p0, p1, shade, 4.5f);
				}
			}
		}
		for (int i = 0; i < 700; i++) {
			float a0 = i * track.lap / 700f, a1 = (i + 1) * track.lap / 700f;
			// Skipping steps where i mod 7 is 4 or more gives dashes that are 4 steps on and 3
			// off.
			if (i % 7 >= 4) continue;
			TelemetryStroke(Point(GuideLine(a0)), Point(GuideLine(a1)), new Color(0, 0, 0, .6f), 3.5f);
			TelemetryStroke(Point(GuideLine(a0)), Point(GuideLine(a1)), new Color(.94f, .98f, 1), 1.8f);
		}
		for (int i = 0; i < 8; i++) {
			float distance = track.lap * (i + .35f) / 8;
			Vector2 p = Point(GuideLine(distance)), direction = (Point(GuideLine(distance + 2)) - p).normalized, side = new Vector2(-direction.y, direction.x);
			TelemetryStroke(p - direction * 6 + side * 4, p, Color.white, 2);
			TelemetryStroke(p - direction * 6 - side * 4, p, Color.white, 2);
		}
		Vector2 finish = Point(track.At(0, 0));
		Rect(new Rect(finish.x - 4, finish.y - 4, 8, 8), Color.white);
		if (selected != null) {
			float distance = SelectedDistance(selected), actual = TelemetrySpeed(selected, distance), target = sim.ReferenceSpeed(distance);
			Vector2 p = Point(track.At(distance, .65f));
			Color color = SpeedInk(actual, target);
			Marker(p, color);
			// The label is clamped so it stays inside the map rect, even for markers near its
			// edges.
			var label = new Rect(Mathf.Clamp(p.x - 120, r.x + 12, r.xMax - 252), Mathf.Clamp(p.y - 94, r.y + 12, r.yMax - 90), 240, 76);
			TelemetryStroke(new Vector2(label.center.x, label.yMax), p, color, 1.5f);
			Panel(label, .98f);
			Rect(new Rect(label.x, label.y, 240, 2), color);
			Text(new Rect(label.x + 10, label.y + 7, 220, 26), "TURN " + selected.turn, 19, Color.white, true);
			Text(new Rect(label.x + 8, label.y + 37, 224, 28), actual.ToString("0") + " / " + target.ToString("0") + " km/h", 21, color, true);
		}
		// Only a left click within 28 pixels of the centreline selects, and the lap start is added
		// to turn the lap-local distance into race distance.
		if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && r.Contains(mouse) && bestDistance < 28) {
			SelectTelemetry(start + bestLocalDistance);
			Event.current.Use();
		}
	}

	/// <summary>
	/// Yields consecutive sample pairs, so a turn with fewer than two samples yields nothing.
	/// </summary>
	IEnumerable<Tuple<SpeedSample, SpeedSample>> Segments(TurnRecord t) {
		for (int i = 1; i < t.samples.Count; i++) yield return Tuple.Create(t.samples[i - 1], t.samples[i]);
	}

	void DrawTelemetryGraph(Rect r, List<TurnRecord> history, TurnRecord selected) {
		float start = debriefLap * sim.track.lap;
		// Distances inside a lap are lap-local, so the chart's horizontal origin
		// and scale come from the lap rather than absolute race distance.
		// Speed spans the fixed 0..260 km/h vertical scale below.
		Func<float, float, Vector2> Point = (distance, speed) => new Vector2(r.x + (distance - start) / sim.track.lap * r.width, r.yMax - Mathf.Clamp(speed, 0, 260) / 260 * r.height);
		float end = start + sim.track.lap;
		foreach (int speed in new[] { 0, 60, 120, 180, 240 }) {
			float y = Point(start, speed).y; TelemetryStroke(new Vector2(r.x, y), new Vector2(r.xMax, y), new Color(.15f, .22f, .26f), 1);
			Text(new Rect(r.x - 45, y - 11, 40, 22), speed.ToString(), 14, null, true);
		}
		// Seven vertical lines split the lap into six intervals, labelled in lap-local metres.
		for (int i = 0; i <= 6; i++) {
			float distance = start + sim.track.lap * i / 6f, x = Point(distance, 0).x;
			TelemetryStroke(new Vector2(x, r.y), new Vector2(x, r.yMax), new Color(.12f, .18f, .22f), 1);
			Text(new Rect(x - 35, r.yMax + 4, 70, 23), (distance - start).ToString("0"), 14, null, true);
		}
		Text(new Rect(r.x + 420, r.yMax + 25, 260, 22), "LAP DISTANCE (m)", 13, null, true);
		Text(new Rect(r.x - 52, r.y - 15, 50, 18), "km/h", 13, null, true);
		if (selected != null) {
			float sx = Point(Mathf.Clamp(selected.start, start, end), 0).x, ex = Point(Mathf.Clamp(selected.end, start, end), 0).x;
			Rect(new Rect(sx, r.y, Mathf.Max(2, ex - sx), r.height), new Color(.1f, .8f, 1, .08f));
		}
		for (int i = 0; i < 500; i++) {
			float a0 = start + sim.track.lap * i / 500f, a1 = start + sim.track.lap * (i + 1) / 500f;
			// Drawing only steps where i mod 12 is below 8 makes the reference curve dashed.
			if (i % 12 < 8) TelemetryStroke(Point(a0, sim.ReferenceSpeed(a0)), Point(a1, sim.ReferenceSpeed(a1)), new Color(.86f, .94f, .98f), 2.5f);
		}
		TurnRecord previousTurn = null;
		foreach (var turn in history) {
			// previousTurn is cleared on skipped turns, so no connector is drawn across a gap.
			if (turn.service || turn.end < start || turn.start > end) { previousTurn = null; continue; }
			foreach (var segment in Segments(turn)) {
				float c0 = Mathf.Max(start, segment.Item1.distance), c1 = Mathf.Min(end, segment.Item2.distance);
				if (c1 < c0) continue;
				float a = TelemetrySpeed(turn, c0), b = TelemetrySpeed(turn, c1);
				Color shade = SpeedInk(a, sim.ReferenceSpeed(c0));
				TelemetryStroke(Point(c0, a), Point(c1, b), new Color(shade.r, shade.g, shade.b, .14f), 8);
				TelemetryStroke(Point(c0, a), Point(c1, b), shade, 3.5f);
			}
			// When a turn starts within 0.05 m of where the previous one ended, a vertical stroke
			// joins their speeds so the line has no visible break.
			if (previousTurn != null && Mathf.Abs(previousTurn.end - turn.start) < .05f && turn.start >= start && turn.start <= end) {
				float a = TelemetrySpeed(previousTurn, previousTurn.end), b = TelemetrySpeed(turn, turn.start);
				TelemetryStroke(Point(turn.start, a), Point(turn.start, b), SpeedInk(b, sim.ReferenceSpeed(turn.start)), 3.5f);
			}
			previousTurn = turn;
		}
		if (selected != null) {
			float distance = SelectedDistance(selected), actual = TelemetrySpeed(selected, distance);
			Vector2 p = Point(distance, actual);
			// A dashed vertical cursor, 4 pixels on and 4 off, marks the selected distance.
			for (float y = r.y; y < r.yMax; y += 8) TelemetryStroke(new Vector2(p.x, y), new Vector2(p.x, Mathf.Min(y + 4, r.yMax)), Color.white, 1.5f);
			Marker(p, SpeedInk(actual, sim.ReferenceSpeed(distance)), 5);
			var label = new Rect(Mathf.Clamp(p.x - 48, r.x, r.xMax - 96), r.y - 4, 96, 24);
			Rect(label, new Color(.75f, .92f, 1));
			Text(label, "TURN " + selected.turn, 15, new Color(.02f, .08f, .1f), true);
		}
		if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && r.Contains(Event.current.mousePosition)) {
			// The click's x position maps linearly across the lap and is offset by the lap start
			// to give race distance.
			SelectTelemetry(start + Mathf.InverseLerp(r.x, r.xMax, Event.current.mousePosition.x) * sim.track.lap);
			Event.current.Use();
		}
	}

	public void ExitRaceWithoutSaving() {
		// Does nothing outside a running race.
		if (screen != "race" || sim == null) return;
		var restored = Store.Read<PlayerData>("players.json");
		var restoredProfile = restored.profiles?.FirstOrDefault(p => p.id == profile.id);
		// If the saved data no longer has this profile, the race stays open and nothing is
		// replaced.
		if (restoredProfile == null) { notice = "Could not restore the last saved checkpoint. Your race is still open."; return; }
		// Replacing data and profile with the reread copy and dropping sim discards all progress
		// since the last save.
		this.data = restored; profile = restoredProfile; sim = null;
		paused = busy = realRunning = false;
		skippingCooldown = false;
		finishStepClock = 0;
		raceDisplayOpen = false;
		activeTutorial = "";
		Go("title");
	}

	void RacePauseMenu() {
		// The display settings sub-panel replaces the pause menu, and returning from it saves the
		// race.
		if (raceDisplayOpen) {
			Panel(new Rect(490, 160, 940, 830), .94f);
			Text(new Rect(530, 185, 850, 55), "RACE DISPLAY SETTINGS", 32);
			DisplayControls(new Rect(540, 265, 820, 600));
			if (Button(new Rect(700, 900, 520, 60), "RETURN TO RACE", true)) { raceDisplayOpen = false; paused = false; SaveRace(); }
			return;
		}
		Panel(new Rect(550, 220, 820, 730), .94f);
		Text(new Rect(600, 260, 720, 60), "RACE PAUSED", 34, null, true);
		if (Button(new Rect(620, 350, 680, 60), "RESUME", true)) paused = false;
		if (Button(new Rect(620, 430, 680, 60), "DISPLAY SETTINGS", true)) raceDisplayOpen = true;
		if (Button(new Rect(620, 510, 680, 60), "SAVE & GARAGE", true)) { SaveRace(); Go("modes"); return; }
		if (Button(new Rect(620, 590, 680, 65), "EXIT TO MAIN MENU WITHOUT SAVING", true)) { ExitRaceWithoutSaving(); return; }
		Text(new Rect(620, 665, 680, 55), "Keeps your last autosaved checkpoint for later.", 20, null, true);
		// Conceding is offered only while the first racer has not finished.
		if (sim.state.racers[0].finished == 0 && Button(new Rect(620, 740, 680, 60), "CONCEDE RACE", true)) { sim.Retire(sim.state.racers[0]); paused = false; }
		// A negative track index shows the option to return to the track editor.
		if (sim.state.track < 0 && Button(new Rect(620, 820, 680, 60), "RETURN TO TRACK EDITOR", true)) { SaveRace(); Go("hex"); }
	}

	public void CaptureShopTab(string tab) { shopTab = tab; Go("shop"); }

	void AnimateCabinet() {
		// The drawer opens only when the shown drawer matches the requested one, and otherwise
		// closes.
		float target = settingsDrawer == cabinetDrawer && cabinetDrawer >= 0 ? 1 : 0;
		// Unscaled time keeps the slide moving at 4 units per second even when game time is
		// paused.
		settingsOpen = Mathf.MoveTowards(settingsOpen, target, Time.unscaledDeltaTime * 4f);
		// Switching drawers happens only once the current one is fully closed, so the cabinet
		// closes and then reopens on the new drawer.
		if (settingsOpen == 0 && cabinetDrawer != settingsDrawer) cabinetDrawer = settingsDrawer;
	}
	Texture2D ChestTexture(Color a, Color b, bool brushed) {
		var texture = new Texture2D(128, 128);
		for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++) {
				// Grain is either sine stripes (brushed) or Perlin noise, added at up to ±0.025 to
				// every channel.
				float grain = brushed ? Mathf.Sin(y * 11.7f + x * .07f) * .025f : Mathf.PerlinNoise(x * .35f, y * .35f) * .025f;
				// Rows blend from colour a at y = 0 to colour b at y = 127.
				Color c = Color.Lerp(a, b, y / 127f); c.r += grain; c.g += grain; c.b += grain; texture.SetPixel(x, y, c);
			}
		texture.Apply(); return texture;
	}
	void CabinetInit() {
		// Checking cabinetSteel builds the textures and style only once.
		if (cabinetSteel != null) return;
		cabinetSteel = ChestTexture(new Color(.25f, .28f, .29f), new Color(.75f, .78f, .77f), true);
		cabinetPaint = ChestTexture(new Color(.065f, .085f, .09f), new Color(.17f, .205f, .21f), true);
		cabinetFelt = ChestTexture(new Color(.018f, .026f, .028f), new Color(.045f, .06f, .06f), false);
		cabinetControl = new GUIStyle(buttonStyle) { border = new RectOffset(3, 3, 3, 3), fontSize = 20 };
		// The paint, steel and felt textures are used for the normal, hover and pressed states.
		cabinetControl.normal.background = cabinetPaint; cabinetControl.hover.background = cabinetSteel; cabinetControl.active.background = cabinetFelt;
		cabinetControl.normal.textColor = new Color(.86f, .91f, .86f); cabinetControl.hover.textColor = Color.black;
	}
	void ChestPanel(Rect r, Texture2D material) {
		// A near-black 2 pixel border, a top highlight and a bottom shadow frame the material.
		Rect(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), new Color(.005f, .008f, .009f));
		GUI.DrawTexture(r, material);
		Rect(new Rect(r.x, r.y, r.width, 2), new Color(.6f, .68f, .69f, .3f));
		Rect(new Rect(r.x, r.y + r.height - 3, r.width, 3), new Color(0, 0, 0, .6f));
	}
}
}
