using Xunit;

public class StartTests
{
    [Fact]
    public void PlayerOpensTheTitleScreen()
    {
        var s = Game.Start();
        s.Frames(2);
        Assert.Equal("title", Game.RR.screen);
        Assert.True(s.Shows("ENTER GARAGE"));
        Assert.True(s.Shows("TRACK DESIGN STUDIO"));
        Assert.True(s.Shows("Unity 0.1.13"));
    }
}
