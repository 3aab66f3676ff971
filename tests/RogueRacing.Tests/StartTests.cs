/*
 * Launches the game as a session or as a whole run with command-line flags, a command script and
 * environment variables. It checks the title screen, the panorama tour, the story pilot and the
 * verification run. The last test makes a driver in one run and then runs verify in a second run
 * against the same config folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using ZenneVik.RogueRacing;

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

    [Fact]
    public void PanoramaTourSwitchesTheSkyAndStepsToTheNextCircuit()
    {
        // The index is kept because the tour's second screen must show the next track in catalog
        // order.
        Catalog.Load(); int i = Array.FindIndex(Catalog.Tracks, t => t.id == 5);
        // Game.Play runs the game with these flags and this newline-separated command script, and
        // returns what the screen commands printed.
        var screen = Game.Play("--rr-panorama-tour --rr-panorama-track=5", "wait 3\nkey F8\nscreen\nkey PageDown\nwait 3\nscreen\nquit\n");
        Assert.Contains(Catalog.Tracks[i].name.ToUpperInvariant() + " · ORIGINAL SKY", screen);
        Assert.Contains(Catalog.Tracks[i + 1].name.ToUpperInvariant() + " · PANORAMA", screen);
    }

    [Fact]
    public void StoryPilotPlaysAnEveningThenOpensTheNextPreviewEvening()
    {
        var screen = Game.Play("--rr-story-pilot", "wait 3\nclick 420 400\npress SPEND TIME\nclick 1215 737\npress RETURN TO GARAGE\nscreen\npress NEXT EVENING (PREVIEW)\nscreen\nquit\n");
        Assert.Contains("STORY PREVIEW · Separate save", screen); Assert.Contains("Race 2 is over.", screen);
    }

    [Fact]
    public void VerificationRunReviewsTheStoryAndWritesPass()
    {
        string folder = Path.Combine(Path.GetTempPath(), "rr-tests", Guid.NewGuid().ToString("N"));
        // The variables turn on the verify run, give it an output folder and enable the story
        // review. The first line of verification.txt must read PASS, and no runtime-errors file
        // may be written.
        Game.Play("--rr-verify", "", ("RR_UNITY_VERIFY", "1"), ("RR_UNITY_VERIFY_DIR", folder), ("RR_STORY_REVIEW", "1"));
        Assert.Equal("PASS", File.ReadLines(Path.Combine(folder, "verification.txt")).First());
        Assert.False(File.Exists(Path.Combine(folder, "runtime-errors.txt")));
    }

    [Fact]
    public void VerifyFlagsWithoutAnOutputFolderLeaveThePlayersSaveAlone()
    {
        string config = Path.Combine(Path.GetTempPath(), "rr-tests", Guid.NewGuid().ToString("N"));
        // The first run creates a driver named Ada under a fresh XDG config home.
        Game.Play("", "press ENTER GARAGE\npress CREATE NEW DRIVER\nclick 330 635\ntype Ada\npress CREATE DRIVER\npress SKIP FOR NOW\nquit\n", ("XDG_CONFIG_HOME", config));
        Game.Play("--rr-verify", "wait 120\nquit\n", ("XDG_CONFIG_HOME", config), ("RR_UNITY_VERIFY", "1"));
        // The verify run had no output folder, and Ada is still in players.json under the unity3d
        // config path.
        Assert.Contains("\"name\":\"Ada\"", File.ReadAllText(Path.Combine(config, "unity3d", "ZenneVik", "Rogue Racing Unity", "players.json")));
    }
}
