// Stands in for the yacht clubs' service behind ClubClient (ClubClient.BaseUrl): club search, a
// club with its races, and one race with its entry list and rating bands, read from clubs.json
// (with --data, DIR/clubs.json, copied there on first start). The file is read again whenever it
// changes, so entries can be added or withdrawn while the app runs. A date written "+N" or "-N" in
// the file is N days from today, so the races stay ahead of the calendar.
using System.Globalization;
using System.Text.Json.Nodes;

namespace SyneVan.Services;

sealed class Clubs(string file)
{
    const int MaxHits = 20;
    readonly object gate = new();
    JsonArray? clubs;
    DateTime stamp;

    /// <summary>The built-in clubs.json, first copied into the data folder when there is one.</summary>
    internal static string FileIn(string? data)
    {
        string builtIn = Path.Combine(AppContext.BaseDirectory, "clubs.json");
        if (data is null) return builtIn;
        string mine = Path.Combine(data, "clubs.json");
        if (!File.Exists(mine)) File.Copy(builtIn, mine);
        return mine;
    }

    internal void Map(WebApplication app)
    {
        app.MapGet("/v1/clubs", c => Answer(c, all => Search(all, c.Request.Query["search"].ToString())));
        app.MapGet("/v1/clubs/{code}", (HttpContext c, string code) => Answer(c, all =>
            Club(all, code) is { } club ? new Reply(200, Describe(club)) : NoClub()));
        app.MapGet("/v1/clubs/{code}/races/{race}", (HttpContext c, string code, string race) => Answer(c, all =>
        {
            if (Club(all, code) is not { } club) return NoClub();
            if (Items(club, "races").FirstOrDefault(r => Same(r["id"], race)) is not { } found)
                return Reply.Error(404, "no_race", "That club has no race with that id.");
            var full = RaceInfo(found);
            full["entries"] = new JsonArray([.. Items(found, "entries").Select(e => e.DeepClone())]);
            if (Items(club, "ratingLists").FirstOrDefault(l => Same(l["id"], (string?)found["ratingListId"] ?? "")) is { } list)
                full["ratingList"] = list.DeepClone();
            return new Reply(200, full);
        }));
    }

    Task Answer(HttpContext c, Func<JsonArray, Reply> handle)
    {
        Reply reply;
        lock (gate)
            try
            {
                var at = File.GetLastWriteTimeUtc(file);
                if (clubs is null || at != stamp) (clubs, stamp) = (JsonNode.Parse(File.ReadAllText(file))!["clubs"]!.AsArray(), at);
                reply = handle(clubs);
            }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidOperationException or NullReferenceException)
            {
                reply = Reply.Error(503, "no_data", $"The clubs file {file} can't be read: {e.Message}");
            }
        return reply.WriteAsync(c);
    }

    /// <summary>Every word must be in the club's name, area or code.</summary>
    static Reply Search(JsonArray all, string typed)
    {
        string[] words = typed.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (string.Join(' ', words).Length is < 2 or > 60)
            return Reply.Error(400, "bad_search", "Type between 2 and 60 letters of the club's name.");
        var hits = Items(all)
            .Where(c => words.All(w => $"{(string?)c["name"]} {(string?)c["area"]} {(string?)c["code"]}".Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(c => (string?)c["name"]).ToList();
        return new Reply(200, new
        {
            clubs = hits.Take(MaxHits).Select(c => new { code = (string?)c["code"], name = (string?)c["name"], area = (string?)c["area"] }),
            more = hits.Count > MaxHits,
        });
    }

    static JsonObject? Club(JsonArray all, string code) => Items(all).FirstOrDefault(c => Same(c["code"], code));

    static JsonObject Describe(JsonObject club)
    {
        var copy = new JsonObject();
        foreach (var (key, value) in club)
            if (key != "races") copy[key] = value?.DeepClone();
        copy["races"] = new JsonArray([.. Items(club, "races").Select(RaceInfo)]);
        return copy;
    }

    /// <summary>A race without its entries, with its dates made real and its entries counted.</summary>
    static JsonObject RaceInfo(JsonObject race)
    {
        var info = new JsonObject();
        foreach (var (key, value) in race)
            if (key != "entries") info[key] = key is "date" or "raceEndDate" ? Day((string?)value) : value?.DeepClone();
        info["entryCount"] = Items(race, "entries").Count();
        return info;
    }

    static string? Day(string? text) =>
        text is not null && (text.StartsWith('+') || text.StartsWith('-')) && int.TryParse(text, CultureInfo.InvariantCulture, out int days)
            ? DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : text;

    static IEnumerable<JsonObject> Items(JsonNode? node, string? name = null) =>
        ((name is null ? node : node?[name]) as JsonArray)?.OfType<JsonObject>() ?? [];

    static bool Same(JsonNode? value, string text) =>
        string.Equals((string?)value, text, StringComparison.OrdinalIgnoreCase);

    static Reply NoClub() => Reply.Error(404, "no_club", "No club has that code.");
}
