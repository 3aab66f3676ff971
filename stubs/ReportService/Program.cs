// A plain stand-in for the game's report server: POST /reports stores each body as a file, GET /reports lists them.
// Usage: ReportService [URL | --urls URL] [FOLDER]; the folder may also come from REPORTS_DIR (default ./reports).
string url = "http://127.0.0.1:5081", dir = Environment.GetEnvironmentVariable("REPORTS_DIR") ?? "reports";
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--urls" && i + 1 < args.Length) url = args[++i];
    else if (args[i].StartsWith("http")) url = args[i];
    else dir = args[i];
}
// Only loopback addresses are served.
if (!new Uri(url).IsLoopback) { Console.Error.WriteLine("Refusing non-loopback URL " + url); return 1; }
Directory.CreateDirectory(dir);
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add(url);
app.MapPost("/reports", async (HttpRequest request) =>
{
    string body = await new StreamReader(request.Body).ReadToEndAsync();
    if (body.Trim().Length == 0) return Results.BadRequest("empty report");
    string name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N")[..6] + ".json";
    await File.WriteAllTextAsync(Path.Combine(dir, name), body);
    return Results.Created("/reports/" + name, new { name });
});
app.MapGet("/reports", () =>
{
    var names = Directory.GetFiles(dir, "*.json").Select(Path.GetFileName).OrderBy(n => n).ToArray();
    return Results.Ok(new { count = names.Length, names });
});
Console.WriteLine("Report service on " + url + ", storing in " + Path.GetFullPath(dir));
app.Run();
return 0;
