// The host's part: reads player commands from standard input, one a line, and runs them (see PlayerSession).
using System;

static class Program
{
    static int Main()
    {
        if (PlayerSession.GameType == null) { Console.WriteLine("RRGame is not in the build yet"); return 0; }
        var session = new PlayerSession(); string line;
        while (!session.Ended && (line = Console.ReadLine()) != null) { var output = session.Run(line); if (output != "") Console.WriteLine(output); }
        while (!session.Ended) session.Frames(1); // the game ends the run with Application.Quit
        return session.ExitCode;
    }
}
