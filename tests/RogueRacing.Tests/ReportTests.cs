using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using Xunit;
using ZenneVik.RogueRacing;

/// <summary>A server stand-in (stubs/&lt;Name&gt;) run as a child process on a free 127.0.0.1 port; Dispose kills it.</summary>
sealed class Service : IDisposable
{
    public readonly string Url; readonly Process process;
    public static string FreeUrl() { var l = new TcpListener(System.Net.IPAddress.Loopback, 0); l.Start(); int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return "http://127.0.0.1:" + port; }
    /// <summary>Starts the service's dll at url and waits (at most 15 s) until GET probe answers.</summary>
    public Service(string name, string url, string probe, string extra = "")
    {
        Url = url;
        var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, name + ".dll")}\" --urls {url} {extra}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetTempPath() };
        process = Process.Start(info); process.BeginOutputReadLine(); process.BeginErrorReadLine();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
        for (var t = Stopwatch.StartNew(); t.Elapsed.TotalSeconds < 15; System.Threading.Thread.Sleep(100))
            try { if (http.GetAsync(url + probe).Result.IsSuccessStatusCode) return; } catch (AggregateException) { }
        Dispose(); throw new TimeoutException(name + " did not answer at " + url);
    }
    public void Dispose() { try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { } process.Dispose(); }
    /// <summary>Runs frames until the condition holds or the seconds of wall time pass (requests finish in real time).</summary>
    public static bool Until(PlayerSession s, Func<bool> done, double seconds = 5)
    {
        for (var t = Stopwatch.StartNew(); !done(); s.Frames(1)) if (t.Elapsed.TotalSeconds > seconds) return false;
        return true;
    }
}

public class ReportTests
{
    [Fact]
    public void BugReportFromARaceWaitsWhileTheServiceIsDownAndRetryDeliversIt()
    {
        string url = Service.FreeUrl(), stored = Path.Combine(Path.GetTempPath(), "rr-tests", Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("RR_REPORTS_URL", url);
        try
        {
            var s = Game.Start(); RRReports.SuppressNetwork = false;
            s.Garage();
            Game.RR.StartRace(); s.Run("wait 10"); // what START RACE calls, without the circuit preview (seconds of ground building)
            Assert.Equal("race", Game.RR.screen);
            s.Run("press Report a bug");
            Assert.True(s.Shows("REPORT BUG"));
            Assert.StartsWith("press: no enabled control", s.Run("press SEND REPORT")); // an empty text can't be sent
            s.Run("click 960 480"); s.Run("type Car vanished at turn 3"); s.Run("press Include gameplay");
            s.Run("press SEND REPORT");
            Assert.True(s.Shows("Report queued. Failed delivery will retry when online."));
            // The try against the closed port fails; the report stays queued.
            var sending = typeof(RRReports).GetField("sending", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.True(Service.Until(s, () => !(bool)sending.GetValue(null)));
            string queue = Store.PathFor("reports/queue");
            Assert.Single(Directory.GetFiles(queue, "*.json"));

            using (new Service("ReportService", url, "/reports", "\"" + stored + "\""))
            {
                Game.RR.StartCoroutine(Game.RR.GetComponent<RRReports>().Retry());
                Assert.True(Service.Until(s, () => Directory.GetFiles(queue, "*.json").Length == 0));
            }
            string report = File.ReadAllText(Directory.GetFiles(stored, "*.json").Single());
            Assert.Contains("\"text\":\"Car vanished at turn 3\"", report);
            Assert.Contains("\"version\":\"Unity 0.1.13\"", report);
            Assert.Contains("racers", report); // the race state went with it
        }
        finally { Environment.SetEnvironmentVariable("RR_REPORTS_URL", null); RRReports.SuppressNetwork = true; }
    }
}
