/*
 * Runs the fantasy league screens against a league service started on a free local URL, which
 * reaches the game through RR_LEAGUE_URL. Pick toggles catalog entries by id directly on the
 * RRFantasy model. The first test covers sign-in, team creation, boost, lock, sign-out and
 * read-back. The second checks the offline and unreachable messages. Both clear the setting in
 * finally, so later tests start with no league set.
 */
using System;
using System.Linq;
using Xunit;
using ZenneVik.RogueRacing;

public class FantasyTests
{
    static void Pick(RRFantasy f, params string[] ids) { foreach (var id in ids) f.Toggle(Catalog.Fantasy.First(x => x.id == id)); }

    [Fact]
    public void TeamIsCreatedBoostedLockedAndReadBackFromTheLeague()
    {
        string url = Service.FreeUrl();
        Environment.SetEnvironmentVariable("RR_LEAGUE_URL", url);
        try
        {
            // The using declaration disposes the service when the try block ends, before finally
            // clears the setting.
            using var league = new Service("LeagueService", url, "/round");
            var s = Game.Start().Garage();
            s.Run("press FANTASY LEAGUE"); Assert.Equal("fantasy", Game.RR.screen);
            s.Run("press SIGN IN");
            Assert.True(Service.Until(s, () => s.Shows("CREATE YOUR TEAM")));
            var f = Game.RR.fantasy;
            s.Run("click 660 158"); s.Run("type Owl Chasers");
            // Six drivers asked, five kept; the dearest five and two constructors cost more than $100m.
            Pick(f, "d-lind", "d-costa", "d-park", "d-rao", "d-reyes", "d-sato", "c-boreal", "c-mesa");
            // Six drivers were toggled but only five are kept, so the sixth pick is dropped.
            Assert.Equal(5, f.drivers.Count);
            s.Run("press CREATE TEAM");
            Assert.True(s.Shows("Pick five drivers and two constructors within $100m.")); Assert.False(f.created);
            // Pick toggles, so naming the five chosen drivers again deselects them and the next
            // five take their places. The two constructors stay, and the result is read back after
            // signing in again.
            Pick(f, "d-lind", "d-costa", "d-park", "d-rao", "d-reyes", "d-kral", "d-ortiz", "d-brandt", "d-ito", "d-ruiz");
            s.Run("press CREATE TEAM");
            Assert.True(Service.Until(s, () => s.Shows("Team saved.")));
            Assert.True(s.Shows("OWL CHASERS") && s.Shows("ROUND 1 · PLANNING OPEN") && s.Shows("TRANSFER"));
            Assert.True(s.Shows("texture [870,645,80,80] \"boost-chip\""));
            s.Run("drag 910 685 327 460"); // the spare BOOST chip onto the first driver saves it
            Assert.True(Service.Until(s, () => !f.busy && s.Shows("Team saved.")));
            s.Run("press LOCK WEEKEND");
            Assert.True(Service.Until(s, () => s.Shows("Weekend locked.")));
            Assert.True(s.Shows("ROUND 1 · LOCKED") && s.Shows("UNLOCK WEEKEND")); Assert.False(s.Shows("TRANSFER"));
            f.Save(false, false); // a locked team is refused by the league
            Assert.True(Service.Until(s, () => f.notice.Contains("locked for this weekend")));

            s.Run("press SIGN OUT"); Assert.True(s.Shows("Signed out."));
            s.Run("press SIGN IN");
            Assert.True(Service.Until(s, () => s.Shows("OWL CHASERS")));
            // These values come from signing in afresh, so they show what the league stored rather
            // than what was left in memory.
            Assert.Equal(new[] { "d-kral", "d-ortiz", "d-brandt", "d-ito", "d-ruiz" }, f.drivers);
            Assert.Equal(new[] { "c-boreal", "c-mesa" }, f.teams);
            Assert.Equal("d-kral", f.boost); Assert.True(f.Locked);
            // Picks changed after unlocking stay private: the standings show the roster last locked.
            s.Run("press UNLOCK WEEKEND"); Assert.True(Service.Until(s, () => s.Shows("Weekend unlocked.")));
            // Toggling the first driver off and another on changes the roster after unlocking. The
            // standings are expected to still list the roster from the last lock.
            Pick(f, "d-kral", "d-lemaire"); f.Save(false, false);
            Assert.True(Service.Until(s, () => s.Shows("Team saved.")));
            s.Run("press STANDINGS"); s.Run("press Owl Chasers");
            Assert.True(s.Shows(@"LAST LOCKED ROSTER\nTomas Kral, Amaya Ortiz"));
        }
        finally { Environment.SetEnvironmentVariable("RR_LEAGUE_URL", null); }
    }

    [Fact]
    public void LeagueIsOfflineWithoutTheSettingAndUnreachableWhenTheServiceIsDown()
    {
        // Clears the setting first so that no value left by an earlier test makes the league
        // reachable.
        Environment.SetEnvironmentVariable("RR_LEAGUE_URL", null);
        var s = Game.Start().Garage();
        s.Run("press FANTASY LEAGUE"); s.Run("press SIGN IN");
        Assert.True(s.Shows("The fantasy league is offline: no league service is set (RR_LEAGUE_URL)."));
        Assert.Equal("", Game.RR.fantasy.token);
        // A free URL with no service started gives an address where nothing answers, which leads
        // sign-in to the unreachable message.
        Environment.SetEnvironmentVariable("RR_LEAGUE_URL", Service.FreeUrl());
        try
        {
            s.Run("press SIGN IN");
            Assert.True(Service.Until(s, () => s.Shows("The league service is unreachable. Try again later.")));
            Assert.True(s.Shows("SIGN IN / CREATE ACCOUNT"));
        }
        finally { Environment.SetEnvironmentVariable("RR_LEAGUE_URL", null); }
    }
}
