/*
 * Walks a story evening through the UI from the invitations to the garage, then calls RRStory
 * directly to check that a choice the player cannot afford is refused with nothing changed. Both
 * tests start from a career profile and set up the story state by hand.
 */
using System.Linq;
using Xunit;
using ZenneVik.RogueRacing;

public class StoryTests
{
    [Fact]
    public void EveningFromInvitationThroughIncidentToGarage()
    {
        var s = CareerTests.Career(); var g = Game.RR; var run = g.profile.run; var me = CareerTests.Me(g.profile);
        // As a finished race with an off-track moment leaves it.
        run.race = 1; var st = RRStory.Ensure(run); st.breakRace = 1; st.resolved = false; st.incident = "off_track"; me.cash = 50; s.Frames(1);
        s.Run("press SPEND YOUR EVENING");
        Assert.Equal("story", g.screen); Assert.Equal(3, st.offers.Count);
        Assert.Equal(3, s.Screen().Count(l => l.Contains("Read this invitation")));
        // The first offer is forced to e-spy so that the test follows a known event.
        st.offers[0].id = "e-spy"; s.Frames(1);
        s.Run("click 420 400"); s.Run("press SPEND TIME");
        Assert.Equal("e-spy", st.selected);
        // The pay option is disabled here, and walking away leaves the cash at 50.
        Assert.Contains(s.Screen(), l => l.Contains("PAY FOR THE NOTES") && l.EndsWith("(disabled)"));
        s.Run("press WALK AWAY");
        Assert.NotEqual("", st.outcome); Assert.Equal(50, me.cash);
        s.Run("press CONTINUE");
        Assert.True(s.Shows("BEFORE YOU GO"));
        s.Run("press TALK IT THROUGH"); s.Run("press RETURN TO GARAGE");
        Assert.True(st.resolved); Assert.Equal("career", g.screen); Assert.True(s.Shows("RACE  →"));
    }

    [Fact]
    public void ChoiceCostingMoreThanTheCashIsRefusedUntouched()
    {
        // Seed 5 makes the career setup reproducible.
        var p = CareerRules.NewProfile("Story"); CareerRules.Begin(p, 3, new RandomStream(5));
        var st = RRStory.Ensure(p.run); st.resolved = false; st.offers.Add(new StoryOffer { id = "e-mechanic", roll = 10 });
        var me = CareerTests.Me(p); me.cash = 29;
        Assert.True(RRStory.Select(p, "e-mechanic"));
        // With 29 cash, response 0 fails and leaves the cash, the outcome and the journal
        // untouched. At 30 it succeeds and takes all 30.
        Assert.False(RRStory.Respond(p, 0));
        Assert.Equal(29, me.cash); Assert.Equal("", st.outcome); Assert.Empty(st.journal);
        me.cash = 30; Assert.True(RRStory.Respond(p, 0)); Assert.Equal(0, me.cash);
    }
}
