/*
 * Drives one player through a single race by pressing and clicking controls on a scripted session,
 * then checks the state the game reaches after each step. The tests share the static Game.RR
 * instance and read back the files the game writes to the store folder. Halo rebuilds the cockpit
 * text from one-character labels, and Go presses GO and waits until the move stops. The first test
 * runs at 25× time scale to finish a whole race, and restores the scale in a finally block. The
 * last two tests call the simulation and the finish layout directly.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;

/// <summary>A quick race from the garage to its highlights, and the rules it rests on.</summary>
public class QuickRaceTests
{
    /// <summary>The cockpit HUD draws its text glyph by glyph along the halo.</summary>
    static string Halo(PlayerSession s) => string.Concat(s.Screen().Where(l => l.StartsWith("label") && l.Length - l.IndexOf('"') == 3).Select(l => l[l.Length - 2]));
    /// <summary>GO, then the 1.25 s move (time runs 25× so it takes three frames).</summary>
    static void Go(PlayerSession s, int frames = 3) { Assert.StartsWith("pressed", s.Run("press GO")); s.Frames(frames); Assert.False(Game.RR.busy); }
    /// <summary>
    /// Returns the raw text of players.json, so two reads that compare equal show that nothing was
    /// written in between.
    /// </summary>
    static string Saved(RRGame g) => File.ReadAllText(Store.PathFor("players.json"));

    [Fact]
    public void QuickRaceFromTheGarageToTheHighlights()
    {
        // SINGLE RACE opens the circuit select while the circuit is still being prepared, and four
        // frames later the preparing banner has gone.
        var s = Game.Start().Garage(); s.Run("press SINGLE RACE");
        Assert.True(s.Shows("SELECT CIRCUIT") && s.Shows("Cape Meridian") && s.Shows("PREPARING CIRCUIT") && s.Shows("3 LAPS"));
        s.Frames(4); Assert.False(s.Shows("PREPARING CIRCUIT"));
        Assert.StartsWith("pressed", s.Run("press START RACE"));
        var g = Game.RR; var me = g.sim.state.racers[0]; s.Frames(2);
        // Halo keeps label lines whose quoted text is a single character, so the line ends in
        // quote, character, quote. For a label ending in "L", Length minus the index of the quote
        // is 3, and l[Length-2] is 'L'. It then joins the characters in screen order.
        var halo = Halo(s); Assert.Contains("CORNER · ", halo); Assert.Contains("LAP 1 / 3", halo); Assert.Contains("TURN 1", halo);
        Assert.True(s.Shows("REFRESH") && s.Shows("PIT") && s.Shows("\"GO\""));
        // The finally block resets the scale to 1, so the 25× speed does not leak into later tests
        // that count frames.
        Time.timeScale = 25;
        try
        {
            // Each turn the AI plans the player's car and GO resolves it. The 200-turn cap makes a
            // race that never finishes fail at the next assert instead of looping forever.
            for (int turn = 0; turn < 200 && me.finished == 0; turn++) { g.sim.PlanAI(me); Go(s); }
            Assert.True(me.finished > 0);
            // Once the car has finished, a click on the wheel selects no card and leaves the hand
            // unchanged.
            int hand = me.hand.Count; s.Run("click 760 820"); Assert.Equal(-1, g.selectedCard); Assert.Equal(hand, me.hand.Count);
            // 200 frames give the rest of the field time to finish, after which the results modal
            // opens.
            Assert.StartsWith("pressed", s.Run("press SKIP TO RESULTS")); s.Frames(200);
            Assert.Equal("RACE RESULTS", g.modal); Assert.True(g.sim.state.complete);
            var ticks = g.sim.Results().Where(r => !r.dnf).Select(r => r.finishTick).ToList(); Assert.Equal(ticks.OrderBy(t => t), ticks); // every running car finished, classified in order
            Assert.True(s.Shows("RACE DEBRIEF") && s.Shows("CLASSIFICATION") && s.Shows("ADA · TELEMETRY") && s.Shows("SPEED BY DISTANCE"));
            // This snapshot of the race state is compared after the highlights are closed, which
            // proves that watching them, pausing and toggling subtitles leave the race untouched.
            string race = JsonUtility.ToJson(g.sim.state);
            Assert.StartsWith("pressed", s.Run("press WATCH HIGHLIGHTS"));
            Assert.Equal("highlights", g.screen); Assert.True(s.Shows("RACE HIGHLIGHTS") && s.Shows("The field heads into the opening corners."));
            s.Run("key Space"); Assert.True(s.Shows("PLAY"));
            s.Run("press SUBTITLES ON"); Assert.True(s.Shows("SUBTITLES OFF"));
            // Escape leaves the highlights and returns to the results modal, with the debrief
            // still shown.
            s.Run("key Escape"); Assert.Equal("RACE RESULTS", g.modal); Assert.True(s.Shows("RACE DEBRIEF"));
            Assert.Equal(race, JsonUtility.ToJson(g.sim.state));
        }
        finally { Time.timeScale = 1; }
    }

    [Fact]
    public void WheelRaisesThenPlaysRefreshesOnceAndGoResolvesOneTurn()
    {
        // StartRace is called directly, which skips the circuit preview that SINGLE RACE shows.
        var s = Game.Start().Garage(); var g = Game.RR; g.StartRace(); s.Frames(2);
        // A fixed hand and 3 energy make the card positions and the energy costs below
        // predictable.
        var me = g.sim.state.racers[0]; me.hand = new System.Collections.Generic.List<string> { "Accelerate 20", "Brake 20", "Grip", "Charge 1", "Fuel" }; me.energy = 3;
        s.Run("click 760 820"); Assert.Equal(0, g.selectedCard); Assert.Equal(5, me.hand.Count);
        // The first click raises card 0 and a click higher on the screen plays it, so the hand
        // drops from 5 to 4 and the selection clears.
        s.Run("click 760 620"); Assert.Equal(-1, g.selectedCard); Assert.Equal(4, me.hand.Count);
        s.Run("rclick 810 820"); Assert.Equal(0, me.lockIndex); Assert.True(s.Shows("Brake 20 · KEEP"));
        // Brake 20 moved to index 0 when Accelerate 20 was played, so it is the locked card.
        // REFRESH keeps it first and spends one energy, taking it from 3 to 2.
        Assert.StartsWith("pressed", s.Run("press REFRESH")); Assert.Equal("Brake 20", me.hand[0]); Assert.Equal(2, me.energy);
        // The F key asks for a second refresh in the same turn, and it changes neither the hand
        // nor the energy.
        var hand = me.hand.ToList(); s.Run("key F"); Assert.Equal(hand, me.hand); Assert.Equal(2, me.energy);
        s.Run("press PIT"); Assert.True(me.pitArmed && s.Shows("PIT ARMED"));
        int turn = g.sim.state.turn; float pos = me.pos;
        s.Run("press GO"); Assert.Equal(turn + 1, g.sim.state.turn); Assert.True(me.pos > pos && g.busy);
        // A GO pressed while the move is still playing (busy) does not resolve another turn.
        s.Run("press GO"); Assert.Equal(turn + 1, g.sim.state.turn);
        s.Frames(80); Assert.False(g.busy); s.Run("key F"); Assert.Equal(turn + 1, me.refreshTurn); // refreshed again (the redraw may repeat the old cards)
        me.hand[0] = "Second Wind"; s.Run("click 760 820"); s.Run("click 760 620"); Assert.Equal("Requires zero battery", g.notice);
    }

    [Fact]
    public void PauseSavesNothingAndSaveResumeKeepsTheRace()
    {
        // Go with 80 frames resolves one turn at normal time, taking the race from turn 1 to turn
        // 2.
        var s = Game.Start().Garage(); var g = Game.RR; g.StartRace(); s.Frames(2); Go(s, 80); Assert.Equal(2, g.sim.state.turn);
        s.Run("key Escape"); Assert.True(g.paused && s.Shows("RACE PAUSED"));
        // 700 frames of pause is longer than the 610 frames that reach the autosave in
        // RaceChoiceTests, yet the saved text stays the same.
        string before = Saved(g); s.Frames(700); Assert.Equal(before, Saved(g));
        s.Run("press DISPLAY SETTINGS"); Assert.True(s.Shows("RACE DISPLAY SETTINGS")); s.Run("press RETURN TO RACE"); Assert.False(g.paused);
        // The turn, the hand and the mirror texture are taken here so the resumed race can be
        // compared against them.
        s.Run("key Escape"); var me = g.sim.state.racers[0]; int turn = g.sim.state.turn; var hand = string.Join(",", me.hand); var mirror = g.world.mirrorLeft;
        Assert.StartsWith("pressed", s.Run("press SAVE & GARAGE")); Assert.Equal("modes", g.screen);
        Assert.StartsWith("pressed", s.Run("press CONTINUE SAVED RACE")); s.Frames(2);
        Assert.True(mirror == null && g.world.mirrorLeft != null); // the old race's mirror texture is released with its world
        Assert.Equal("race", g.screen); Assert.Equal(turn, g.sim.state.turn); Assert.Equal(hand, string.Join(",", g.sim.state.racers[0].hand));
    }

    [Fact]
    public void TestDriveSavesIntoTestRaceAndLeavesTheRaceAlone()
    {
        // This is the saved main race before the test drive, and the test drive must not overwrite
        // it.
        var s = Game.Start().Garage(); var g = Game.RR; g.StartRace(); string race = JsonUtility.ToJson(g.data.race);
        s.Run("key Escape"); s.Run("press SAVE & GARAGE"); g.Go("hex"); s.Frames(1); s.Run("press EXAMPLE LOOP");
        Assert.StartsWith("pressed", s.Run("press TEST DRIVE LOOP")); Assert.Equal("race", g.screen);
        // While a test drive runs, SaveRace stores the live state in testRace, which is the same
        // object as the simulation state.
        g.SaveRace(); Assert.Same(g.sim.state, g.data.testRace);
        var saved = Store.Read<PlayerData>("players.json"); Assert.Equal(race, JsonUtility.ToJson(saved.race)); Assert.NotNull(saved.testRace);
    }

    [Fact]
    public void CornerTakenWithinItsLimitLeavesNoFasterThanTheLimit()
    {
        var sim = RaceSimulation.New(1, 3, 3, CareerRules.NewProfile("Ada")); var me = sim.state.racers[0];
        // Only the first racer is kept, so no other car takes part in the corner.
        sim.state.racers.RemoveRange(1, sim.state.racers.Count - 1);
        // The car is half a unit before the corner entry with grip 5, and its speed is set so that
        // speed × 1.1 equals max − 1. For max 11 that gives a speed of about 9.09.
        var corner = sim.track.corners[0]; me.pos = sim.track.Entry(corner) - .5f; me.grip = 5; me.speed = me.targetSpeed = (corner.max - 1) / 1.1f;
        sim.Step(.01f);
        Assert.Single(me.checks); // the corner was judged
        Assert.InRange(sim.Effective(me), corner.min, corner.max);
    }

    [Fact]
    public void FinishLayoutKeepsThePodiumsClearOfTheRoad()
    {
        Catalog.Load();
        foreach (var track in Catalog.Tracks.Take(4))
        {
            var layout = RRFinishLayout.Build(track);
            // Samples 400 evenly spaced points along one lap. Every podium point must be at least
            // 4.5 units, measured in x and z only, from every sampled road point.
            var road = Enumerable.Range(0, 400).Select(i => track.At(i * track.lap / 400)).ToList();
            Assert.DoesNotContain(layout.podium, p => road.Any(q => new Vector2(p.x - q.x, p.z - q.z).magnitude < 4.5f));
        }
    }
}
