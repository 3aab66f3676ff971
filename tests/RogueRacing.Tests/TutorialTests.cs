/*
 * Plays the tutorial race from a new driver, conceding it, and skipping it, checking the training
 * state and the profile flags. The guided test loops over briefings, required cards and GO until
 * TUTORIAL COMPLETE appears.
 */
using Xunit;
using ZenneVik.RogueRacing;

public class TutorialTests
{
    [Fact]
    public void NewDriverPlaysTheGuidedLapsToTutorialComplete()
    {
        var s = Game.Start().NewDriver();
        s.Run("press START TUTORIAL");
        Assert.Equal("Rookie Training Circuit", Game.RR.sim.track.name);
        Assert.Equal(3, Game.RR.sim.track.laps);
        var t = Game.RR.sim.state.training;
        s.Run("press UNDERSTOOD");
        // GO is held back until the lesson's card is played.
        s.Run("press GO"); s.Run("wait 76");
        // That first GO, before the lesson's card was played, leaves the race at turn 1.
        Assert.Equal(1, Game.RR.sim.state.turn);
        int pits = 0; bool crashed = false, recovered = false;
        // Up to 300 steps, each doing one thing: acknowledge a briefing while counting pit
        // briefings and noting crash and recovery, press the required card twice to raise and then
        // play it, or press GO and wait 76 frames.
        for (int i = 0; i < 300 && !s.Shows("TUTORIAL COMPLETE"); i++)
        {
            if (s.Shows("TRAINING BRIEFING"))
            {
                if (t.briefing == "pit") pits++; crashed |= t.briefing == "crash"; recovered |= t.briefing == "recovery";
                s.Run("press UNDERSTOOD");
            }
            else if (t.required != "" && !t.cardDone) { s.Run("press " + t.required); s.Run("press " + t.required); }
            else { s.Run("press GO"); s.Run("wait 76"); }
        }
        Assert.True(s.Shows("TUTORIAL COMPLETE"));
        // The run must have seen exactly two pit briefings, plus a crash briefing and a recovery
        // briefing.
        Assert.True(pits == 2 && crashed && recovered);
        Assert.Equal(RRTraining.Cards.Length, t.lesson);
        Assert.Equal(1, Game.RR.presentation); // the last lap is driven from the cockpit
        Assert.True(Game.RR.profile.tutorialComplete);
        s.Run("press CONTINUE TO GARAGE");
        Assert.Equal("modes", Game.RR.screen);
    }

    [Fact]
    public void ConcededTutorialFinishesTheFieldAndOpensTheResults()
    {
        var s = Game.Start().NewDriver();
        s.Run("press START TUTORIAL"); s.Run("press UNDERSTOOD"); s.Run("key Escape");
        Assert.StartsWith("pressed", s.Run("press CONCEDE RACE"));
        // After the concede, up to 2000 frames let the field finish, and the profile stays marked
        // as not complete.
        for (int i = 0; i < 2000 && Game.RR.modal != "RACE RESULTS"; i++) s.Frames(1);
        Assert.Equal("RACE RESULTS", Game.RR.modal); Assert.True(Game.RR.sim.state.complete);
        Assert.False(Game.RR.profile.tutorialComplete);
    }

    [Fact]
    public void SkipGoesToTheGarageAndSettingsReplaysTheTutorial()
    {
        var s = Game.Start().NewDriver();
        s.Run("press SKIP FOR NOW");
        Assert.True(s.Shows("DRIVER GARAGE"));
        // Skipping writes tutorialSkipped to the first profile in players.json.
        Assert.True(Store.Read<PlayerData>("players.json").profiles[0].tutorialSkipped);
        s.Run("press Settings"); s.Run("press GAMEPLAY"); s.Run("wait 30"); s.Run("press REPLAY TUTORIAL");
        Assert.Equal("race", Game.RR.screen);
        Assert.True(s.Shows("Welcome to your three-lap training race."));
    }
}
