/*
 * Buys a single card and a pack from a career profile in the shop, then spends a standing point on
 * team development, checking the cash, the owned cards and the screen text after each step.
 */
using System.Linq;
using Xunit;
using ZenneVik.RogueRacing;

public class ShopTests
{
    [Fact]
    public void ShopSellsUnlockedCardsAndPacksAndDevelopsWithPoints()
    {
        var s = CareerTests.Career(); var g = Game.RR; var me = CareerTests.Me(g.profile);
        s.Run("press CARD SHOP");
        Assert.Equal("shop", g.screen);
        Assert.Contains(s.Screen(), l => l.Contains("\"IN PACKS\" (disabled)"));
        int owned = me.owned.Count;
        // A $20 card takes the cash from 150 to 130 and adds one owned card.
        s.Run("press BUY $20");
        Assert.Equal(130, me.cash); Assert.Equal(owned + 1, me.owned.Count); Assert.True(s.Shows("Ada · $130"));
        s.Run("press PACKS"); s.Run("press BUY · $60");
        // The $60 pack takes the cash from 130 to 70 and adds five more cards, six in all since
        // the start.
        Assert.Equal("NEW CARDS", g.modal); Assert.Equal(70, me.cash); Assert.Equal(owned + 6, me.owned.Count);
        Assert.True(s.Shows("These cards are now owned"));
        s.Run("press BACK TO SHOP"); s.Run("press TEAM DEVELOPMENT");
        Assert.Contains(s.Screen(), l => l.Contains("\"NO POINTS AVAILABLE\" (disabled)"));
        me.points = 1; s.Frames(1);
        s.Run("press SPEND 1 STANDING POINT");
        // The single point raises the first team's straight value to 11.
        Assert.Equal(0, me.points); Assert.Equal(11, g.profile.run.teams[0].straight);
        Assert.True(s.Shows("Available championship points: 0"));
    }
}
