using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game as the player does, with its saves in a fresh folder and the network off.</summary>
static class Game
{
    public static PlayerSession Start(string saves = null)
    {
        Store.OverridePath = saves ?? Path.Combine(Path.GetTempPath(), "rr-tests", Guid.NewGuid().ToString("N"));
        RRReports.SuppressNetwork = true;
        return new PlayerSession();
    }
    /// <summary>Creates a driver as a new player does (ENTER GARAGE, a name, CREATE DRIVER); the game then offers the tutorial.</summary>
    public static PlayerSession NewDriver(this PlayerSession s, string name = "Ada")
    {
        foreach (var c in new[] { "press ENTER GARAGE", "press CREATE NEW DRIVER", "click 330 635", "type " + name, "press CREATE DRIVER" }) s.Run(c);
        Assert.Equal("tutorial-offer", RR.screen); return s;
    }
    /// <summary>A new driver who skipped the tutorial, in the driver garage.</summary>
    public static PlayerSession Garage(this PlayerSession s)
    {
        s.NewDriver().Run("press SKIP FOR NOW"); Assert.Equal("modes", RR.screen); return s;
    }
    public static RRGame RR => UnityEngine.Object.FindFirstObjectByType<RRGame>();
    /// <summary>True when some line of the last frame's screen contains the text.</summary>
    public static bool Shows(this PlayerSession s, string text) => s.Screen().Any(l => l.Contains(text));
}
