using System;
using System.IO;
using System.Linq;
using UnityEngine;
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
    public static RRGame RR => UnityEngine.Object.FindFirstObjectByType<RRGame>();
    /// <summary>True when some line of the last frame's screen contains the text.</summary>
    public static bool Shows(this PlayerSession s, string text) => s.Screen().Any(l => l.Contains(text));
}
