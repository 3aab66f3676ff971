/*
 * Walks the title's Information screen, its rules and credits panels and its two link buttons,
 * checked through PlayerHost.OpenedURLs. It also checks that quitting from the title ends the
 * session and writes the settings.
 */
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;

public class InformationTests
{
    [Fact]
    public void CardsOpenRulesCreditsAndTheTwoLinks()
    {
        var s = Game.Start();
        s.Run("press Information");
        Assert.True(s.Shows("ABOUT THE GAME"));
        s.Run("click 952 474"); // HOW TO PLAY · OPEN
        Assert.True(s.Shows("RULES") && s.Shows("The GO pedal resolves one turn."));
        s.Run("press ×"); s.Run("click 1352 809"); // CREDITS · OPEN
        Assert.True(s.Shows("CREDITS") && s.Shows("ROGUE RACING · ZENNEVIK"));
        s.Run("press ×"); s.Run("click 1407 474"); s.Run("click 757 809");
        Assert.Equal(new[] { "https://www.zennevik.com", "https://discord.gg/example" }, PlayerHost.OpenedURLs);
        s.Run("press Back");
        Assert.Equal("title", Game.RR.screen);
    }

    [Fact]
    public void QuitOnTheTitleSavesAndEndsTheProgram()
    {
        var s = Game.Start();
        // The music level is changed only in memory, so a value read back from players.json can
        // only come from the save made on quit.
        Game.RR.data.settings.music = 0.25f;
        s.Run("press Quit");
        Assert.True(s.Ended);
        Assert.Equal(0.25f, Store.Read<PlayerData>("players.json").settings.music);
    }
}
