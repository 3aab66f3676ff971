// The host's part: reads player commands from standard input, one a line, and runs them (see PlayerSession).
using System;

static class Program
{
    static int Main()
    {
        var session = new PlayerSession(); string line;
        // A URL the game opens goes to the browser: the player names it as it happens.
        while (!session.Ended && (line = Console.ReadLine()) != null) { int urls = UnityEngine.PlayerHost.OpenedURLs.Count; var output = session.Run(line); if (output != "") Console.WriteLine(output); for (int i = urls; i < UnityEngine.PlayerHost.OpenedURLs.Count; i++) Console.WriteLine("opened URL " + UnityEngine.PlayerHost.OpenedURLs[i]); }
        while (!session.Ended) session.Frames(1); // the game ends the run with Application.Quit
        return session.ExitCode;
    }
}
