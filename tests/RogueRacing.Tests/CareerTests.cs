/*
 * Exercises career mode in two ways: through the player session, which works the screens with
 * press, click and frame commands, and directly through the CareerRules and RRStory helpers.
 * Career creates a driver and opens the career screen. Me finds the player's own entry among the
 * run's drivers by matching the profile id. The tests share state through Game.RR and the save
 * folder that Game.Start picks, so a second Game.Start given Store.OverridePath reads back what
 * the first session saved.
 */
using System.Linq;
using Xunit;
using ZenneVik.RogueRacing;

public class CareerTests
{
    /// <summary>A new driver who skipped the tutorial, on the career screen.</summary>
    internal static PlayerSession Career(string saves = null)
    {
        // With saves left null, Game.Start uses a fresh temporary folder. Garage leaves the driver
        // on the modes screen, so pressing CAREER is the step that opens the career screen.
        var s = Game.Start(saves).Garage(); s.Run("press CAREER");
        return s;
    }
    /// <summary>
    /// First throws when no driver id matches the profile id, so this is only usable once a run has
    /// been begun.
    /// </summary>
    internal static CareerDriver Me(Profile p) => p.run.drivers.First(d => d.id == p.id);

    [Fact]
    public void CareerRaceResumedAfterARestartIsRecordedAndTheEveningOpens()
    {
        var s = Career(); var p = Game.RR.profile;
        Assert.Equal(3, p.run.series); Assert.Equal(0, p.run.race);
        foreach (var t in new[] { "DRIVER STANDINGS", "TEAM STANDINGS", "Ada Racing", "GROUP 1  ·  $150", "NEXT RACE", "CARD SHOP" }) Assert.True(s.Shows(t), t);
        s.Run("press RACE  →");
        Assert.True(Game.RR.sim.state.career);
        // A new session (the globe not drawn yet) continues the saved race from the garage.
        s = Game.Start(Store.OverridePath); var g = Game.RR;
        foreach (var c in new[] { "press ENTER GARAGE", "click 960 500", "press SELECT", "press CONTINUE SAVED RACE" }) s.Run(c);
        var me = g.sim.state.racers[0];
        // Plays the race to its end. The AI planner chooses the player's move, Resolve runs the
        // turn, and busy is cleared so the next turn is not held back. The cap of 1000 turns keeps
        // a race that never finishes from hanging the test.
        for (int n = 0; me.finished == 0 && n < 1000; n++) { g.sim.PlanAI(me); g.Resolve(); g.busy = false; s.Frames(1); }
        s.Frames(2); s.Run("press SKIP TO RESULTS");
        // Waits up to 600 frames for the results modal, then 90 more frames for the game to move
        // on to the travel screen.
        for (int n = 0; g.modal != "RACE RESULTS" && n < 600; n++) s.Frames(1);
        s.Frames(90);
        var run = g.profile.run; var mine = Me(g.profile);
        Assert.Equal("travel", g.screen); Assert.Equal(1, run.race); Assert.False(g.busy);
        Assert.Equal(101, run.drivers.Sum(d => d.points));
        // Worked example: a driver who scored 10 points would hold 150 + 25 + 50 = 225.
        Assert.Equal(150 + 25 + 5 * mine.points, mine.cash);
        Assert.Equal(3, run.story.offers.Count);
        s.Run("press CONTINUE CHAMPIONSHIP");
        Assert.Equal("story", g.screen); Assert.True(s.Shows("Race 1 is over"));
    }

    [Fact]
    public void EachSeasonReadBackBeforeItsFirstEveningDrawsItsOwnInvitations()
    {
        // Each call reads the freshly saved profile from players.json and forces the story break
        // to race 1, unresolved, before Prepare. Every call therefore draws invitations for a
        // newly created career.
        string Offers()
        {
            Career(); var p = Store.Read<PlayerData>("players.json").profiles[0]; var st = p.run.story;
            p.run.race = st.breakRace = 1; st.resolved = false; RRStory.Prepare(p);
            return string.Join("/", st.offers.Select(o => o.id + o.roll));
        }
        Assert.NotEqual(Offers(), Offers());
    }

    [Fact]
    public void BrokenRunIsKeptAndTheSeasonEndsWithFinaleThenPromotionOrNewCareer()
    {
        var s = Career(); var g = Game.RR; var run = g.profile.run;
        // Cutting the schedule to 10 races breaks the run. The screen reports this and hides the
        // race button, while the same run object stays on the profile.
        var full = run.schedule; run.schedule = full.Take(10).ToArray(); s.Frames(2);
        Assert.True(s.Shows("holds 10 of 16 races")); Assert.False(s.Shows("RACE  →"));
        Assert.Same(run, g.profile.run); Assert.Equal(10, run.schedule.Length);
        // Restores the full schedule and sets up an ended, promoted season. The known cash and
        // owned list let the test check later that promotion carries both over.
        run.schedule = full; run.race = 16; run.ended = run.promoted = true; Me(g.profile).cash = 321; var owned = Me(g.profile).owned.ToList();
        // Ensure returns the run's story. A break at race 16 that is not yet resolved makes the
        // finale evening due.
        var st = RRStory.Ensure(run); st.breakRace = 16; st.resolved = false; s.Frames(2);
        s.Run("press SEASON FINALE");
        Assert.True(s.Shows("THE SEASON YOU MADE")); Assert.True(s.Shows("You finish the season"));
        s.Run("press RETURN TO GARAGE");
        Assert.Equal("career", g.screen);
        s.Run("press PROMOTE TO R2");
        run = g.profile.run;
        Assert.Equal(2, run.series); Assert.Equal(0, run.race); Assert.Equal(321, Me(g.profile).cash); Assert.Equal(owned, Me(g.profile).owned); Assert.Contains(2, g.profile.unlocked);
        Assert.True(s.Shows("Ada · R2"));
        // Marks the series 2 run as ended again so that NEW CAREER is offered. Starting over puts
        // the player back in series 3 at race 0.
        run.race = 16; run.ended = true; s.Frames(2); s.Run("press NEW CAREER");
        Assert.Equal(3, g.profile.run.series); Assert.Equal(0, g.profile.run.race);
    }

    [Fact]
    public void CareerRulesOnOneSeason()
    {
        // The fixed seed 7 makes the season this test checks reproducible.
        var p = CareerRules.NewProfile("Rules"); CareerRules.Begin(p, 3, new RandomStream(7));
        var run = p.run; var me = Me(p);
        Assert.Equal(3, run.series); Assert.Equal(16, run.schedule.Length); Assert.Equal("", CareerRules.RunIssue(p));
        // Standings by points, ties by earned; teams by the sum of earned.
        run.drivers[3].points = 9; run.drivers[5].points = 9; run.drivers[5].earned = 4; run.drivers[0].points = -2; run.drivers[10].earned = 30;
        Assert.Equal(new[] { 5, 3 }, CareerRules.Standings(run).Take(2).Select(d => run.drivers.IndexOf(d)));
        Assert.Same(me, CareerRules.Standings(run).Last());
        Assert.Equal(new[] { 5, 2 }, CareerRules.TeamStandings(run).Take(2));
        // A themed pack from $100 (the shop buys a Mixed one): three of its category, then two of others, $30 left; new names in the shop only from the next race.
        me.cash = 100;
        // Starting from $100 with $30 left means the pack cost $70. Its first three cards are
        // Braking and the other two are not.
        var pack = CareerRules.Pack(p, me, new RandomStream(3), true, "Braking");
        Assert.Equal(new[] { true, true, true, false, false }, pack.Select(n => Catalog.Card(n).Category == "Braking")); Assert.Equal(30, me.cash);
        var fresh = Catalog.Cards.Select(c => c.name).First(n => !me.available.Contains(n));
        // A card not yet available cannot be bought. Even after it is listed as available from the
        // next race, it is still refused in the current one.
        Assert.False(CareerRules.Buy(run, me, fresh));
        me.available.Add(fresh); me.availableAfter.Add(run.race + 1);
        Assert.False(CareerRules.Buy(run, me, fresh));
        // Accelerate 20 costs $20: a purchase with 19 is refused, and one with 20 succeeds and
        // leaves 0.
        me.cash = 19; Assert.False(CareerRules.Buy(run, me, "Accelerate 20"));
        me.cash = 20; Assert.True(CareerRules.Buy(run, me, "Accelerate 20")); Assert.Equal(0, me.cash);
        // Development needs a point and stops at base + 5 in the first group.
        me.points = 0; Assert.False(CareerRules.Develop(run, me, "straight"));
        // With 7 points, exactly five developments succeed, leaving 2 points and raising straight
        // from 10 to 15, one point per step.
        me.points = 7; int done = 0; while (CareerRules.Develop(run, me, "straight")) done++;
        Assert.Equal(5, done); Assert.Equal(15, run.teams[0].straight); Assert.Equal(2, me.points);
        // The cap applies to each stat separately, so recharge can still be developed after
        // straight is full.
        Assert.True(CareerRules.Develop(run, me, "recharge"));
        // A damaged driver list is reported and left as it is.
        run.drivers[4].team = 9; Assert.Contains("damaged", CareerRules.RunIssue(p)); Assert.Equal(9, run.drivers[4].team);
    }
}
