// The host's part: the Unity player's loop for this game (settings, scene with RRGame, frames, input commands, screen).
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

public class PlayerSession
{
    /// <summary>True once the game called Application.Quit or a `quit` command ran.</summary>
    public bool Ended => quit || PlayerHost.QuitRequested;
    public int ExitCode => quit ? 0 : PlayerHost.ExitCode;
    bool quit;

    /// <summary>Starts the game as the player does: settings, BeforeSceneLoad, the scene (a GameObject "RRGame"), AfterSceneLoad, one frame.</summary>
    public PlayerSession()
    {
        PlayerHost.Init(); PlayerHost.BeforeSceneLoad();
        new GameObject("RRGame").AddComponent<ZenneVik.RogueRacing.RRGame>();
        PlayerHost.AfterSceneLoad(); Frames(1);
    }
    /// <summary>Runs n frames (fewer when the game quits).</summary>
    public void Frames(int n) { for (int i = 0; i < n && !Ended; i++) PlayerHost.Frame(); }
    /// <summary>The last frame's screen record, one line a drawn item.</summary>
    public string[] Screen() => GUI.ScreenRecord.Select(i => i.ToString()).ToArray();

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>As a hand does, the pointer reaches the point (one frame) before it presses there.</summary>
    void Click(float x, float y, int button) { PlayerHost.Move(x, y); Frames(1); PlayerHost.MouseDown(x, y, button); Frames(1); PlayerHost.MouseUp(x, y, button); Frames(1); }

    /// <summary>Runs one command line (at least one frame) and returns what it prints.</summary>
    public string Run(string line)
    {
        line = line.Trim(); if (line == "") return "";
        int sp = line.IndexOf(' '); string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1);
        var a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (cmd)
            {
                case "click": Click(F(a[0]), F(a[1]), 0); return "";
                case "rclick": Click(F(a[0]), F(a[1]), 1); return "";
                case "press":
                    var items = GUI.ScreenRecord.Where(i => !i.disabled && i.kind != "label" && i.kind != "box" && i.kind != "texture").ToList();
                    // A control showing the text, else a control under a label showing it (a button drawn with its text on top).
                    var hit = items.FirstOrDefault(i => i.text.Contains(arg));
                    if (hit == null) { var label = GUI.ScreenRecord.FirstOrDefault(l => l.text.Contains(arg) && items.Any(i => i.rect.Contains(l.rect.center))); if (label != null) hit = items.First(i => i.rect.Contains(label.rect.center)); }
                    if (hit == null) { Frames(1); return $"press: no enabled control shows \"{arg}\""; }
                    var c = hit.rect.center; Click(c.x, c.y, 0);
                    return $"pressed {hit.kind} \"{hit.text}\" at {c.x:0},{c.y:0}";
                case "drag":
                    float x1 = F(a[0]), y1 = F(a[1]), x2 = F(a[2]), y2 = F(a[3]);
                    PlayerHost.MouseDown(x1, y1); Frames(1);
                    for (int s = 1; s <= 4; s++) { PlayerHost.Move(x1 + (x2 - x1) * s / 4, y1 + (y2 - y1) * s / 4); Frames(1); }
                    PlayerHost.MouseUp(x2, y2); Frames(1); return "";
                case "key":
                    // NAME may combine keys held together, e.g. LeftControl+Z.
                    var keys = arg.Split('+').Select(n => Enum.TryParse(n.Trim(), true, out KeyCode k) ? k : KeyCode.None).ToArray();
                    if (arg == "" || keys.Contains(KeyCode.None)) { Frames(1); return $"key: unknown KeyCode \"{arg}\""; }
                    foreach (var k in keys) PlayerHost.Key(k); Frames(1);
                    foreach (var k in keys.Reverse()) PlayerHost.Key(k, false); Frames(1); return "";
                case "type": PlayerHost.Type(arg); Frames(1); return "";
                case "scroll": PlayerHost.Move(F(a[0]), F(a[1])); PlayerHost.Scroll(F(a[0]), F(a[1]), F(a[2])); Frames(1); return "";
                case "wait": Frames(Math.Max(1, int.Parse(a[0]))); return "";
                case "screen": Frames(1); return string.Join("\n", Screen());
                case "quit": Frames(1); quit = true; return "";
                default: Frames(1); return $"unknown command \"{cmd}\" (click, rclick, press, drag, key, type, scroll, wait, screen, quit)";
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { Frames(1); return $"{cmd}: bad arguments \"{arg}\""; }
    }
}
