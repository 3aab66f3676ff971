// A plain stand-in for the game's fantasy league server: sign-in by name, one team per account, lineup save and weekend lock before the round's deadline, scoring, standings and history. In memory; bound to 127.0.0.1.
// Run: dotnet run --project stubs/LeagueService [--urls http://127.0.0.1:5082] [--deadline 2030-01-01T12:00:00Z] [--round-name "Round 1"]
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5082");
var app = builder.Build();
var gate = new object();
var accounts = new Dictionary<string, Team>();   // by the name signed in with
var tokens = new Dictionary<string, Team>();     // bearer token -> account
int round = 1;
string roundName = app.Configuration["round-name"] ?? "Round 1";
DateTime deadline = app.Configuration["deadline"] is string d ? DateTime.Parse(d, null, System.Globalization.DateTimeStyles.AdjustToUniversal) : DateTime.UtcNow.AddDays(3);

object Weekend() => new { round, name = roundName, deadline = deadline.ToString("yyyy-MM-ddTHH:mm:ssZ") };
int Total(Team t) => t.History.Sum(h => h.points);
// Other teams see the lineup a team last locked (empty until it locks); their boost stays private until a round is scored.
object Standings() => accounts.Values.Where(t => t.Created).OrderByDescending(Total).Select((t, i) => new { name = t.Name, rank = i + 1, total = Total(t), history = t.History, lineup = new { drivers = t.LockedDrivers, teams = t.LockedTeams } }).ToList();
object State(Team t) => new {
    weekend = Weekend(),
    team = t.Created ? new { name = t.Name, drivers = t.Drivers, teams = t.Teams, boost = t.Boost, locked = t.Locked } : null,
    profile = new { total = Total(t), history = t.History, standings = Standings(), team = new { drivers = t.Drivers, teams = t.Teams, boost = t.Boost } } };
Team? Account(HttpRequest r) => tokens.GetValueOrDefault(r.Headers.Authorization.ToString().Replace("Bearer ", ""));
IResult Refuse(int code, string error) => Results.Json(new { error }, statusCode: code);

// Signing in with a name returns a fresh token for that name's account, created on first use.
app.MapPost("/login", (SignIn s) => { lock (gate) {
    string name = (s.Name ?? "").Trim(); if (name == "") return Refuse(400, "A name is needed to sign in.");
    if (!accounts.TryGetValue(name, out var t)) accounts[name] = t = new Team();
    string token = Guid.NewGuid().ToString("N"); tokens[token] = t; return Results.Json(new { token }); } });

app.MapGet("/team", (HttpRequest r) => { lock (gate) { var t = Account(r); return t == null ? Refuse(401, "Sign in first.") : Results.Json(State(t)); } });

// A save needs five distinct drivers, two constructors and a boost among the drivers (or none); it is refused
// once the deadline has passed, and while the team is locked unless the same request unlocks it.
app.MapPost("/team", (HttpRequest r, Lineup l) => { lock (gate) {
    var t = Account(r); if (t == null) return Refuse(401, "Sign in first.");
    if (DateTime.UtcNow >= deadline) return Refuse(409, $"The deadline for round {round} has passed.");
    if (t.Locked && !l.Unlock) return Refuse(409, "Your team is locked for this weekend. Unlock it first.");
    var drivers = (l.Drivers ?? new()).Distinct().ToList(); var teams = (l.Teams ?? new()).Distinct().ToList(); string boost = l.Boost ?? "";
    if (string.IsNullOrWhiteSpace(l.Name) || drivers.Count != 5 || teams.Count != 2 || boost != "" && !drivers.Contains(boost))
        return Refuse(400, "A team needs a name, five drivers, two constructors and a boost on one of its drivers or none.");
    t.Name = l.Name.Trim(); t.Drivers = drivers; t.Teams = teams; t.Boost = boost; t.Created = true; t.Locked = l.Lock || t.Locked && !l.Unlock;
    if (l.Lock) { t.LockedDrivers = drivers; t.LockedTeams = teams; }
    return Results.Json(State(t)); } });

app.MapGet("/round", () => { lock (gate) return Results.Json(Weekend()); });

// Scores the current round from points per driver or constructor id (the boost doubles a driver, negatives too),
// adds it to every team's history, then opens the next round a week later with every team unlocked.
app.MapPost("/round/score", (Score s) => { lock (gate) {
    var points = s.Points ?? new(); string date = DateTime.UtcNow.ToString("yyyy-MM-dd");
    foreach (var t in accounts.Values.Where(t => t.Created)) {
        int total = t.Drivers.Sum(id => points.GetValueOrDefault(id) * (id == t.Boost ? 2 : 1)) + t.Teams.Sum(id => points.GetValueOrDefault(id));
        t.History.Add(new Round(round, roundName, date, total, new { drivers = t.Drivers.ToList(), teams = t.Teams.ToList(), boost = t.Boost }));
        t.Locked = false; }
    round++; roundName = s.Next ?? $"Round {round}"; deadline = deadline.AddDays(7); return Results.Json(Weekend()); } });

app.Run();

record SignIn(string? Name);
record Lineup(string? Name, List<string>? Drivers, List<string>? Teams, string? Boost, bool Lock, bool Unlock);
record Score(Dictionary<string, int>? Points, string? Next);
record Round(int round, string name, string date, int points, object lineup);
class Team { public string Name = "", Boost = ""; public List<string> Drivers = new(), Teams = new(), LockedDrivers = new(), LockedTeams = new(); public bool Created, Locked; public List<Round> History = new(); }
