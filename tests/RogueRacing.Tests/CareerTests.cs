using System.Linq;
using Xunit;
using ZenneVik.RogueRacing;

public class CareerTests
{
    /// <summary>A new driver who skipped the tutorial, on the career screen.</summary>
    internal static PlayerSession Career(string saves = null)
    {
        var s = Game.Start(saves);
        foreach (var c in new[] { "press ENTER GARAGE", "press CREATE NEW DRIVER", "click 300 635", "type Ada", "press CREATE DRIVER", "press SKIP", "press CAREER" }) s.Run(c);
        return s;
    }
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
        for (int n = 0; me.finished == 0 && n < 1000; n++) { g.sim.PlanAI(me); g.Resolve(); g.busy = false; s.Frames(1); }
        s.Frames(2); s.Run("press SKIP TO RESULTS");
        for (int n = 0; g.modal != "RACE RESULTS" && n < 600; n++) s.Frames(1);
        s.Frames(90);
        var run = g.profile.run; var mine = Me(g.profile);
        Assert.Equal("travel", g.screen); Assert.Equal(1, run.race); Assert.False(g.busy);
        Assert.Equal(101, run.drivers.Sum(d => d.points));
        Assert.Equal(150 + 25 + 5 * mine.points, mine.cash);
        Assert.Equal(3, run.story.offers.Count);
        s.Run("press CONTINUE CHAMPIONSHIP");
        Assert.Equal("story", g.screen); Assert.True(s.Shows("Race 1 is over"));
    }

    [Fact]
    public void BrokenRunIsKeptAndTheSeasonEndsWithFinaleThenPromotionOrNewCareer()
    {
        var s = Career(); var g = Game.RR; var run = g.profile.run;
        var full = run.schedule; run.schedule = full.Take(10).ToArray(); s.Frames(2);
        Assert.True(s.Shows("holds 10 of 16 races")); Assert.False(s.Shows("RACE  →"));
        Assert.Same(run, g.profile.run); Assert.Equal(10, run.schedule.Length);
        run.schedule = full; run.race = 16; run.ended = run.promoted = true; Me(g.profile).cash = 321;
        var st = RRStory.Ensure(run); st.breakRace = 16; st.resolved = false; s.Frames(2);
        s.Run("press SEASON FINALE");
        Assert.True(s.Shows("THE SEASON YOU MADE")); Assert.True(s.Shows("You finish the season"));
        s.Run("press RETURN TO GARAGE");
        Assert.Equal("career", g.screen);
        s.Run("press PROMOTE TO R2");
        run = g.profile.run;
        Assert.Equal(2, run.series); Assert.Equal(0, run.race); Assert.Equal(321, Me(g.profile).cash); Assert.Contains(2, g.profile.unlocked);
        Assert.True(s.Shows("Ada · R2"));
        run.race = 16; run.ended = true; s.Frames(2); s.Run("press NEW CAREER");
        Assert.Equal(3, g.profile.run.series); Assert.Equal(0, g.profile.run.race);
    }

    [Fact]
    public void CareerRulesOnOneSeason()
    {
        var p = CareerRules.NewProfile("Rules"); CareerRules.Begin(p, 3, new RandomStream(7));
        var run = p.run; var me = Me(p);
        Assert.Equal(3, run.series); Assert.Equal(16, run.schedule.Length); Assert.Equal("", CareerRules.RunIssue(p));
        // Standings by points, ties by earned; teams by the sum of earned.
        run.drivers[3].points = 9; run.drivers[5].points = 9; run.drivers[5].earned = 4; run.drivers[0].points = -2; run.drivers[10].earned = 30;
        Assert.Equal(new[] { 5, 3 }, CareerRules.Standings(run).Take(2).Select(d => run.drivers.IndexOf(d)));
        Assert.Same(me, CareerRules.Standings(run).Last());
        Assert.Equal(new[] { 5, 2 }, CareerRules.TeamStandings(run).Take(2));
        // A Mixed pack from $100: five cards, $40 left, new names in the shop only from the next race.
        me.cash = 100; int owned = me.owned.Count;
        var pack = CareerRules.Pack(p, me, new RandomStream(3), true, "Mixed");
        Assert.Equal(5, pack.Count); Assert.Equal(40, me.cash); Assert.Equal(owned + 5, me.owned.Count);
        var fresh = Catalog.Cards.Select(c => c.name).First(n => !me.available.Contains(n));
        Assert.False(CareerRules.Buy(run, me, fresh));
        me.available.Add(fresh); me.availableAfter.Add(run.race + 1);
        Assert.False(CareerRules.Buy(run, me, fresh));
        me.cash = 19; Assert.False(CareerRules.Buy(run, me, "Accelerate 20"));
        me.cash = 20; Assert.True(CareerRules.Buy(run, me, "Accelerate 20")); Assert.Equal(0, me.cash);
        // Development needs a point and stops at base + 5 in the first group.
        me.points = 0; Assert.False(CareerRules.Develop(run, me, "straight"));
        me.points = 7; int done = 0; while (CareerRules.Develop(run, me, "straight")) done++;
        Assert.Equal(5, done); Assert.Equal(15, run.teams[0].straight); Assert.Equal(2, me.points);
        Assert.True(CareerRules.Develop(run, me, "recharge"));
        // A deck uses owned copies only.
        int copies = me.owned.Count(n => n == "Accelerate 20");
        Assert.False(CareerRules.SetDeck(me, Enumerable.Repeat("Accelerate 20", copies + 1).ToList()));
        Assert.True(CareerRules.SetDeck(me, Enumerable.Repeat("Accelerate 20", copies).Concat(me.owned.Where(n => n != "Accelerate 20").Take(4)).ToList()));
        // A broken run is reported and left as it is; promotion carries cash and cards one series up.
        run.drivers[4].team = 9; Assert.Contains("damaged", CareerRules.RunIssue(p)); Assert.Equal(9, run.drivers[4].team); run.drivers[4].team = 2;
        run.race = 16; run.ended = true; me.cash = 77; CareerRules.Promote(p);
        Assert.Equal(2, p.run.series); Assert.Equal(77, Me(p).cash); Assert.Equal(me.owned, Me(p).owned); Assert.Contains(2, p.unlocked);
    }
}
