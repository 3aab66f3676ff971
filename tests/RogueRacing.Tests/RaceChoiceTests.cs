/*
 * Starts races and plays the cards that open the CARD CHOICE modal, then checks how the hand, the
 * deck and the discard change when a choice is picked. It also concedes a race, follows the AI
 * field to the results, and picks debrief turns by clicking the graph and the track map. The last
 * test leaves a race without saving and checks that the autosave still holds. Each test starts its
 * own session through the Race helper, which skips the circuit preview.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;

/// <summary>Card choices during a race, conceding, and picking turns in the debrief.</summary>
public class RaceChoiceTests
{
    /// <summary>
    /// Starts from the garage, calls StartRace directly and runs two frames so the race screen is
    /// drawn.
    /// </summary>
    static PlayerSession Race()
    {
        var s = Game.Start().Garage();
        Game.RR.StartRace(); s.Frames(2); return s;
    }
    /// <summary>Raises a card of the wheel, then plays it.</summary>
    static void Play(PlayerSession s, string card) { s.Frames(1); s.Run("press " + card); s.Run("press " + card); }
    /// <summary>
    /// Invariant culture keeps the decimal point as '.' in any locale, and the 0.## format rounds
    /// each coordinate to two places.
    /// </summary>
    static void Click(PlayerSession s, Vector2 p) => s.Run(string.Format(CultureInfo.InvariantCulture, "click {0:0.##} {1:0.##}", p.x, p.y));

    [Fact]
    public void ChoiceCardsOpenCardChoiceApplyTheChoiceAndTheTurnGoesOn()
    {
        var s = Race(); var g = Game.RR; var me = g.sim.state.racers[0]; me.energy = 3;
        me.hand = new List<string> { "Switch Plan", "Accelerate 20", "Brake 20", "Grip" }; string top = me.deck.Last();
        Play(s, "Switch Plan"); Assert.Equal("CARD CHOICE", g.modal); Assert.Equal("Switch Plan", me.pendingChoice);
        Assert.True(s.Shows("SWITCH PLAN") && s.Shows("Choose one card to discard"));
        // While the choice modal is open GO has no enabled control, and Escape does not close the
        // modal.
        Assert.StartsWith("press: no enabled", s.Run("press GO"));
        s.Run("key Escape"); Assert.Equal("CARD CHOICE", g.modal);
        s.Run("click 390 465"); Assert.Equal("", g.modal); Assert.Equal("", me.pendingChoice);
        Assert.Equal(new[] { "Brake 20", "Grip", top }, me.hand); Assert.Equal("Accelerate 20", me.discard.Last());
        me.hand[0] = "Switch Plan"; Play(s, "Switch Plan"); Assert.Equal("Once per turn", g.notice); Assert.Equal("", g.modal);
        // A throwaway racer that shares this deck list gives the three cards that Engineer Call
        // will offer, so the pick can be checked.
        me.hand[0] = "Engineer Call"; var three = g.sim.ChoiceCards(new Racer { pendingChoice = "Engineer Call", deck = me.deck });
        Play(s, "Engineer Call"); Assert.Equal("CARD CHOICE", g.modal); Assert.True(s.Shows("Choose one of the top three cards"));
        // Picking the middle card moves three[1] into the hand. The other two go back on the deck
        // as three[2] then three[0], so three[0] ends up as the last card.
        s.Run("click 570 465"); Assert.Equal("", g.modal); Assert.Equal(three[1], me.hand.Last()); Assert.Equal(new[] { three[2], three[0] }, me.deck.Skip(me.deck.Count - 2));
        int turn = g.sim.state.turn; Assert.StartsWith("pressed", s.Run("press GO")); Assert.Equal(turn + 1, g.sim.state.turn);
        s.Frames(80); me.hand[0] = "Risk Assessment"; int cards = me.hand.Count; Play(s, "Risk Assessment");
        Assert.Equal("CARD CHOICE", g.modal); Assert.True(s.Shows("Try a sequence"));
        // PREVIEW GO shows the projected movement but neither moves the car nor advances the turn.
        float pos = me.pos; s.Run("press PREVIEW GO"); Assert.True(s.Shows("Projected movement")); Assert.Equal(pos, me.pos); Assert.Equal(turn + 1, g.sim.state.turn);
        // Leaving the preview keeps Risk Assessment played, so the hand is one card smaller.
        s.Run("press RETURN TO PLANNING"); Assert.Equal("", g.modal); Assert.Equal(cards - 1, me.hand.Count);
        Assert.StartsWith("pressed", s.Run("press GO")); Assert.Equal(turn + 2, g.sim.state.turn);
    }

    [Fact]
    public void ConcedeEndsTheRaceAndTheDebriefPicksTurnsOnMapAndGraph()
    {
        var s = Race(); var g = Game.RR; var me = g.sim.state.racers[0];
        s.Run("press GO"); s.Frames(80); s.Run("key Escape");
        Assert.StartsWith("pressed", s.Run("press CONCEDE RACE"));
        // A conceded car is marked both dnf and finished, and conceding lifts the pause.
        Assert.True(me.dnf && me.finished > 0); Assert.False(g.paused);
        // Up to 2000 frames let the AI field finish the race before the results modal opens.
        for (int i = 0; i < 2000 && g.modal != "RACE RESULTS"; i++) s.Frames(1);
        Assert.Equal("RACE RESULTS", g.modal); Assert.True(g.sim.state.complete);
        // The click at 320 300 selects the winner's row, as the next assert checks.
        var winner = g.sim.Results()[0]; s.Run("click 320 300");
        Assert.Equal(g.sim.state.racers.IndexOf(winner), g.debriefDriver); Assert.True(s.Shows(winner.name.ToUpper() + " · TELEMETRY"));
        var turns = g.sim.state.driverTelemetry.First(d => d.id == winner.id).turns; var track = g.sim.track; float lap = track.lap;
        // A click on the graph picks a turn whose span, widened by one unit on each side, covers
        // half a lap.
        s.Run("click 1240 770"); var t = turns[g.debriefTurn]; Assert.InRange(lap * .5f, t.start - 1, t.end + 1);
        Assert.StartsWith("pressed", s.Run("press ›")); Assert.True(s.Shows("LAP 2 / 3"));
        // Maps world x and z into the map panel using the track's bounds, a and size, over
        // 1185×380 pixels starting at 635,216. A point at track.a lands on 635,216. Because ›
        // moved the view to lap 2, a point at 0.3 of a lap should pick a turn near 1.3 laps.
        var p = track.At(lap * .3f, 0); Click(s, new Vector2(635 + (p.x - track.a.x) / track.size.x * 1185, 216 + (p.z - track.a.y) / track.size.y * 380));
        t = turns[g.debriefTurn]; Assert.InRange(lap * 1.3f, t.start - 2, t.end + 2);
    }

    [Fact]
    public void ExitWithoutSavingLeavesTheRaceCleanlyForTheLastAutosave()
    {
        var s = Race(); var g = Game.RR; var errors = new List<string>();
        Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception) errors.Add(text); };
        Application.logMessageReceived += log;
        try
        {
            s.Run("press GO"); s.Frames(80 + 610); // turn 2, then the 10 s autosave
            s.Run("press GO"); s.Frames(80); s.Run("key Escape");
            Assert.StartsWith("pressed", s.Run("press EXIT TO MAIN MENU WITHOUT SAVING")); s.Frames(2);
            // The first GO made turn 2 and the autosave stored it. The second turn is dropped on
            // exit, no exception was logged, and the simulation is cleared.
            Assert.Equal("title", g.screen); Assert.Null(g.sim); Assert.Empty(errors); Assert.Equal(2, g.data.race.turn);
        }
        finally { Application.logMessageReceived -= log; }
    }
}
