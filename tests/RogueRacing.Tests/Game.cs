using System;
using System.Diagnostics;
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
    /// <summary>Creates a driver as a new player does (ENTER GARAGE on the title, CREATE NEW DRIVER, a name, CREATE DRIVER); the game then offers the tutorial.</summary>
    public static PlayerSession NewDriver(this PlayerSession s, string name = "Ada")
    {
        foreach (var c in new[] { "press ENTER GARAGE", "press CREATE NEW DRIVER", "click 330 635", "type " + name, "press CREATE DRIVER" }) s.Run(c);
        Assert.Equal("tutorial-offer", RR.screen); return s;
    }
    /// <summary>A new driver who skipped the tutorial, in the driver garage.</summary>
    public static PlayerSession Garage(this PlayerSession s, string name = "Ada")
    {
        s.NewDriver(name).Run("press SKIP FOR NOW"); Assert.Equal("modes", RR.screen); return s;
    }
    /// <summary>Starts the player as its own process, as the program is started (arguments, settings, a fresh save folder), feeds it the commands and returns what it printed.</summary>
    public static string Play(string arguments, string commands, params (string name, string value)[] settings)
    {
        var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Player.dll")}\" {arguments}") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.Environment["XDG_CONFIG_HOME"] = Path.Combine(Path.GetTempPath(), "rr-tests", Guid.NewGuid().ToString("N"));
        foreach (var (name, value) in settings) info.Environment[name] = value;
        using var player = Process.Start(info); player.StandardInput.Write(commands); player.StandardInput.Close();
        var output = player.StandardOutput.ReadToEndAsync(); bool ended = player.WaitForExit(60000);
        if (!ended) player.Kill(true);
        Assert.True(ended); return output.Result;
    }
    public static RRGame RR => UnityEngine.Object.FindFirstObjectByType<RRGame>();
    /// <summary>True when some line of the last frame's screen contains the text.</summary>
    public static bool Shows(this PlayerSession s, string text) => s.Screen().Any(l => l.Contains(text));
}
