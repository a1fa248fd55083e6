// Stand-in for the club's competition server, which can't be had here. It answers the three routes
// that Api calls, from the sample data in data.json, and keeps uploaded results in memory until it
// stops. Start: dotnet run --project stubs/CompetitionServer (https://localhost:5001).
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CompetitionServer;

public static class Server
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>
    /// Builds the server; args take --urls like any ASP.NET Core app, so tests can pick a free port.
    /// </summary>
    public static WebApplication Create(params string[] args)
    {
        var app = WebApplication.Create(args);
        var folder = AppContext.BaseDirectory;
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "data.json")))!;
        // Every entry carries every result key, as the program stores them.
        foreach (var entry in data["competitions"]!.AsArray().SelectMany(c => c!["entries"]!.AsArray()).Select(e => e!.AsObject()))
        {
            foreach (var key in new[] { "judging_position", "score", "judge_1_score", "judge_2_score", "judge_3_score" }) entry.TryAdd(key, null);
            entry["award_name"] ??= "";
        }
        app.MapGet("/images/{name}", (string name) =>
        {
            var path = Path.Combine(folder, Path.GetFileName(name));
            return name.EndsWith(".png") && File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
        });
        // Any path, since the program's address may name a directory or a .php script.
        app.Map("{**path}", async context =>
        {
            var body = context.Request.HasJsonContentType() ? await JsonNode.ParseAsync(context.Request.Body) : null;
            IResult result;
            lock (data) result = Answer(data, folder, context.Request, body);
            await result.ExecuteAsync(context);
        });
        return app;
    }

    static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    static IResult Answer(JsonNode data, string folder, HttpRequest request, JsonNode? body)
    {
        if (request.Headers.Authorization != "Bearer " + (string)data["api_code"]!) return Error(401, "The club API code is not valid for this club.");
        var route = Regex.Match(request.Query["api"].ToString(), @"^v1/competitions(?:/(\d+)(/results)?)?$");
        if (!route.Success) return Error(404, "Unknown API route.");
        var images = $"{request.Scheme}://{request.Host}/images/";
        var competitions = data["competitions"]!.AsArray();
        var post = route.Groups[2].Success;
        if (request.Method != (post ? "POST" : "GET")) return Error(405, "Method not allowed.");
        var club = data["club"]!.DeepClone().AsObject();
        club["logo_url"] = images + (string)club["logo"]!;
        club.Remove("logo");
        if (!route.Groups[1].Success)
            return Results.Json(new JsonObject { ["api_version"] = 1, ["club"] = club, ["competitions"] = new JsonArray(competitions.Select(c => c!["competition"]!.DeepClone()).ToArray()) });
        var competition = competitions.FirstOrDefault(c => (int)c!["competition"]!["id"]! == int.Parse(route.Groups[1].Value));
        if (competition == null) return Error(404, "No such competition.");
        var entries = competition["entries"]!.AsArray();
        if (!post)
            return Results.Json(new JsonObject
            {
                ["api_version"] = 1, ["revision"] = competition["revision"]!.DeepClone(), ["club"] = club,
                ["competition"] = competition["competition"]!.DeepClone(), ["sections"] = competition["sections"]!.DeepClone(),
                ["entries"] = new JsonArray(entries.Select(e =>
                {
                    var entry = e!.DeepClone().AsObject();
                    var image = (string)entry["image"]!;
                    entry.Remove("image");
                    entry["image_url"] = images + image;
                    entry["mime_type"] = "image/png";
                    entry["byte_size"] = new FileInfo(Path.Combine(folder, image)).Length;
                    return entry;
                }).ToArray()),
                ["awards"] = data["awards"]!.DeepClone(),
            });
        if ((string?)body?["revision"] != (string)competition["revision"]!)
            return Error(409, "The results on the server have changed since this competition was downloaded. Download the competition again.");
        var changes = body!["changes"]!.AsArray().Select(c => c!.AsObject()).ToList();
        var targets = changes.Select(c => entries.FirstOrDefault(e => (int)e!["id"]! == (int)c["id"]!)).ToList();
        // Checked before any change applies, so a bad batch changes nothing.
        if (targets.Contains(null)) return Error(422, "A result names an entry that is not in this competition.");
        foreach (var (change, entry) in changes.Zip(targets))
        {
            if (change.ContainsKey("score")) entry!["score"] = (int?)change["score"];
            // The three marks replace the score with their sum, or with null when all are cleared.
            if (change.ContainsKey("judge_1_score"))
            {
                var marks = new[] { 1, 2, 3 }.Select(j => (int?)change[$"judge_{j}_score"]).ToArray();
                for (var j = 0; j < 3; j++) entry![$"judge_{j + 1}_score"] = marks[j];
                entry!["score"] = marks.All(m => m == null) ? null : marks.Sum();
            }
            if (change.ContainsKey("award_name")) entry!["award_name"] = (string?)change["award_name"];
        }
        competition["revision"] = Guid.NewGuid().ToString("N");
        return Results.Json(new { revision = (string)competition["revision"]! });
    }
}
