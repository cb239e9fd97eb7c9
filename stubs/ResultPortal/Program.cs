// Stand-in for the school's results portal, which cannot be had here. It takes what the CBT
// program's Upload Results page sends: POST /api/results, only with the API key that the portal was
// started with in the X-Api-Key header (401 otherwise). It checks the body, keeps every upload in
// received-results.json and answers how many results it stored; GET /api/results lists them.
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var apiKey = app.Configuration["ApiKey"]
    ?? throw new InvalidOperationException("Start the portal with --ApiKey <key>.");
var storeFile = Path.Combine(app.Environment.ContentRootPath, "received-results.json");
var storeLock = new SemaphoreSlim(1);

JsonArray Load() => File.Exists(storeFile) ? JsonNode.Parse(File.ReadAllText(storeFile))!.AsArray() : new JsonArray();

app.MapPost("/api/results", async (HttpRequest request) =>
{
    if (request.Headers["X-Api-Key"] != apiKey) return Results.Unauthorized();

    JsonNode? body;
    try { body = await JsonNode.ParseAsync(request.Body); }
    catch (JsonException) { return Results.BadRequest(new { error = "The body is not JSON." }); }

    if (body?["examTitle"]?.GetValueKind() != JsonValueKind.String || body["results"] is not JsonArray results ||
        results.Any(r => r?["registrationNumber"]?.GetValueKind() != JsonValueKind.String))
        return Results.BadRequest(new { error = "Expected examTitle and results, each with a registrationNumber." });

    await storeLock.WaitAsync();
    try
    {
        var all = Load();
        body["receivedAt"] = DateTime.UtcNow;
        all.Add(body);
        await File.WriteAllTextAsync(storeFile, all.ToJsonString());
    }
    finally { storeLock.Release(); }

    return Results.Ok(new { stored = results.Count });
});

app.MapGet("/api/results", () => Results.Text(Load().ToJsonString(), "application/json"));

app.Run();
