using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZenneVik.RogueRacing;

public class DeckTests
{
    /// <summary>Opens the deck, then drags its first card back onto the table.</summary>
    static void TakeFirstCardOut(PlayerSession s) { s.Run("click 1600 450"); s.Run("drag 365 320 700 700"); }

    [Fact]
    public void QuickDeckIsBuiltOnTheTableAndSaved()
    {
        var s = Game.Start().Garage(); var rr = Game.RR;
        s.Run("press SINGLE RACE"); s.Run("click 1260 845");
        Assert.Equal("deck", rr.screen); Assert.True(s.Shows("24 / 40 CARDS"));
        // Filtered to braking, a loose Brake 20 is dragged onto the deck.
        s.Run("press Braking"); Assert.DoesNotContain(s.Screen(), l => l.Contains("ACCEL"));
        s.Run("drag 760 330 1600 450"); Assert.True(s.Shows("25 / 40 CARDS"));
        Assert.Equal(4, rr.editDeck.Count(c => c == "Brake 20"));
        TakeFirstCardOut(s); Assert.True(s.Shows("24 / 40 CARDS")); Assert.Equal(3, rr.editDeck.Count(c => c == "Brake 20"));
        TakeFirstCardOut(s); s.Run("press RESET TO BASE"); s.Run("wait 1");
        Assert.Equal(Catalog.PlayerStarter, rr.editDeck); Assert.True(s.Shows("24 / 40 CARDS"));
        s.Run("press Braking"); s.Run("drag 760 330 1600 450"); s.Run("press SAVE DECK");
        Assert.Equal("tracks", rr.screen);
        Assert.Equal(25, Store.Read<PlayerData>("players.json").profiles[0].quickDeck.Count);
    }

    [Fact]
    public void CareerDeckSavesOwnedCopiesAndBadDecksAreRefused()
    {
        var s = Game.Start().Garage(); var rr = Game.RR;
        s.Run("press CAREER CHAMPIONSHIP"); s.Run("wait 2"); s.Run("click 535 997");
        Assert.Equal("deck", rr.screen);
        var me = rr.profile.run.drivers[0];
        // One copy more than owned: SAVE is refused with its message and the career deck stays.
        rr.editDeck.Add("Grip"); s.Run("wait 1"); s.Run("press SAVE DECK");
        Assert.Equal("deck", rr.screen); Assert.True(s.Shows("You do not own those card copies.")); Assert.Equal(24, me.deck.Count);
        s.Run("press RESET TO BASE"); s.Run("wait 1"); TakeFirstCardOut(s); Assert.True(s.Shows("23 / 40 CARDS"));
        s.Run("press SAVE DECK");
        Assert.Equal("career", rr.screen); Assert.Equal(23, Store.Read<PlayerData>("players.json").profiles[0].run.drivers[0].deck.Count);
        // Too few cards: SAVE is greyed out and neither deck rule accepts four cards.
        var four = me.deck.Take(4).ToList();
        Assert.False(CareerRules.SetDeck(me, four));
        s.Run("click 535 997"); rr.editDeck = four; s.Run("wait 1");
        Assert.StartsWith("press: no enabled control", s.Run("press SAVE DECK")); Assert.True(s.Shows("A deck holds 5 to 40 cards")); Assert.False(rr.SaveTableDeck());
        // Quick decks: more copies than the discoveries allow are refused.
        s.Run("press Back"); s.Run("press Back"); rr.BeginTableForVerification(); s.Run("wait 1");
        rr.editDeck = Enumerable.Repeat("Pit Preparation", 4).Concat(rr.editDeck).ToList(); s.Run("wait 1"); s.Run("press SAVE DECK");
        Assert.True(s.Shows("You do not own those card copies.")); Assert.Equal(24, rr.profile.quickDeck.Count);
    }
}
