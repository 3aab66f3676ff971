/*
 * Drives the garage's driver profiles: creating, editing, selecting and deleting drivers, the
 * limits on empty names and on a fourth driver, the livery studio, and Store's handling of
 * unreadable files and failed writes. Most steps are checked both on screen and in players.json
 * read back through Store, so the save after each action is part of what is tested.
 */
using System.IO;
using System.Linq;
using Xunit;
using ZenneVik.RogueRacing;

public class ProfileTests
{
    [Fact]
    public void DriverIsCreatedEditedSelectedAndDeleted()
    {
        var s = Game.Start(); var rr = Game.RR;
        s.Run("press ENTER GARAGE"); s.Run("press CREATE NEW DRIVER"); s.Run("click 300 635"); s.Run("type Ada");
        s.Run("press DRIVER 3"); s.Run("press MATCHING CAR LIVERY"); s.Run("press Crimson Arrow"); s.Run("press SUIT TRIM"); s.Run("click 693 832");
        Assert.StartsWith("pressed", s.Run("press CREATE DRIVER"));
        Assert.Equal("tutorial-offer", rr.screen); s.Run("press SKIP FOR NOW");
        Assert.True(s.Shows("Ada · Crimson Arrow")); Assert.True(s.Shows("texture [1255,60,630,855]"));
        var ada = Store.Read<PlayerData>("players.json").profiles.Single();
        // DRIVER 3 is saved as portrait 2, and DRIVER 4 later as 3, so the buttons count from one
        // and portraits from zero.
        Assert.Equal((2, false, 0f), (ada.portrait, ada.suitMatchesLivery, ada.suitTrim.r));
        s.Run("press Back"); s.Garage("Bea");
        // Edit in place: the second card, its Edit icon, a new name and character.
        s.Run("press Back"); s.Run("click 1190 500"); s.Run("press Edit driver"); s.Run("click 300 635"); s.Run("type rix"); s.Run("press DRIVER 4"); s.Run("press SAVE CHANGES");
        // Typing appends to the existing name, so "Bea" plus "rix" gives "Bearix".
        Assert.Equal("modes", rr.screen); Assert.True(s.Shows("Bearix · Owl Teal"));
        Assert.Equal(new[] { ("Ada", 2), ("Bearix", 3) }, Store.Read<PlayerData>("players.json").profiles.Select(p => (p.name, p.portrait)));
        // Select the first driver from its card.
        s.Run("press Back"); s.Run("click 730 500"); s.Run("press SELECT");
        Assert.Equal(ada.id, rr.data.active); Assert.True(s.Shows("Ada · Crimson Arrow"));
        s.Run("press Back"); s.Run("click 1190 500"); s.Run("press Delete driver"); Assert.True(s.Shows("Delete Bearix"));
        s.Run("press DELETE THIS DRIVER");
        Assert.Equal(new[] { "Ada" }, Store.Read<PlayerData>("players.json").profiles.Select(p => p.name)); Assert.True(s.Shows("CREATE NEW DRIVER"));
    }

    [Fact]
    public void EmptyNameAndFourthDriverAreRefusedAndDeletingDropsTheSavedRace()
    {
        var s = Game.Start(); var rr = Game.RR;
        s.Run("press ENTER GARAGE"); s.Run("press CREATE NEW DRIVER"); s.Run("click 300 635"); s.Run("type  ");
        Assert.StartsWith("press: no enabled control", s.Run("press CREATE DRIVER"));
        // Calling CommitDriver directly with a name of spaces checks that the rule holds even
        // without going through the disabled button.
        rr.profileName = "   "; rr.CommitDriver();
        Assert.Empty(rr.data.profiles); Assert.Equal("create-driver", rr.screen);
        s.Run("press Back"); s.Garage("Ada"); s.Run("press Back"); s.Garage("Bea"); s.Run("press Back"); s.Garage("Cy"); s.Run("press Back");
        Assert.True(s.Shows("3 DRIVER PROFILES")); Assert.StartsWith("press: no enabled", s.Run("press 3 DRIVER PROFILES"));
        // CREATE is disabled at three profiles, so the commit is called directly. The save still
        // holds three profiles and the limit message appears.
        rr.ConfigureDriverCreation(1, 1, 0); rr.profileName = "Dee"; rr.CommitDriver(); s.Run("wait 1");
        Assert.Equal(3, Store.Read<PlayerData>("players.json").profiles.Count); Assert.True(s.Shows("Three driver profiles maximum"));
        // The saved race of the deleted driver goes with it; another driver's would stay.
        var cy = rr.data.profiles[2]; rr.data.race = new RaceSave { profileId = cy.id, track = 3 }; rr.Save();
        s.Run("click 1420 500"); s.Run("press Delete driver"); s.Run("press DELETE THIS DRIVER");
        var saved = Store.Read<PlayerData>("players.json");
        Assert.Equal(2, saved.profiles.Count); Assert.NotEqual(cy.id, saved.race?.profileId); Assert.Equal("", saved.active);
    }

    [Fact]
    public void LiveryStudioSavesColoursPresetsAndTeamPresets()
    {
        var s = Game.Start().Garage(); var rr = Game.RR;
        rr.Go("livery"); s.Run("wait 1");
        Assert.NotNull(rr.world.PreviewCar);
        s.Run("press WINGS / SIDEPODS"); s.Run("click 150 465"); s.Run("press ACCENTS"); s.Run("click 150 530"); s.Run("press BODY"); s.Run("click 315 595");
        Assert.Equal(0f, rr.world.PreviewCar.GetComponent<FormulaLivery>().wingColor.r);
        s.Run("click 250 740"); s.Run("type X"); s.Run("press SAVE & USE");
        var l = Store.Read<PlayerData>("players.json").profiles[0].livery;
        Assert.Equal(("Owl TealX", 0f, 0f, .5f), (l.name, l.wings.r, l.accent.g, l.body.b)); Assert.True(s.Shows("Team livery saved."));
        s.Run("press SAVE PRESET"); Assert.Equal("Owl TealX", Store.Read<PlayerData>("players.json").settings.liveries.Single().name);
        var teams = new[] { "Owl Teal", "Crimson Arrow", "Solar Gold", "Midnight Blue", "Emerald Works", "Graphite Rogue" };
        // The six team preset buttons sit 210 pixels apart. Clicking the i-th sets that team's
        // name and pattern i; for example, i = 3 clicks at x 1290.
        for (int i = 0; i < 6; i++) { s.Run($"click {660 + i * 210} 887"); Assert.Equal((teams[i], i), (rr.liveryName, rr.editedLivery.pattern)); }
        s.Run("press LOAD SAVED PRESET"); Assert.Equal(("Owl TealX", .5f), (rr.liveryName, rr.editedLivery.body.b));
        s.Run("press ← GARAGE"); Assert.True(s.Shows("Ada · Owl TealX"));
    }

    [Fact]
    public void StoreReadsBackAndReportsAFailedWrite()
    {
        var s = Game.Start().Garage(); var rr = Game.RR;
        File.WriteAllText(Store.PathFor("bad.json"), "{ not json");
        // A file that is not valid JSON reads back as empty data instead of throwing.
        Assert.Empty(Store.Read<PlayerData>("bad.json").profiles);
        // The game's own save shows the reason in its SAVE FAILED modal.
        File.Delete(Store.PathFor("players.json")); Directory.CreateDirectory(Store.PathFor("players.json"));
        Assert.False(rr.Save()); s.Run("wait 1");
        Assert.Equal("SAVE FAILED", rr.modal); Assert.True(s.Shows("Could not save players.json"));
    }
}
