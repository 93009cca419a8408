// Stand-in for the Omnia server and its message broker, on localhost: keeps the broker's queues
// and prints every message, answers asset alignment requests, and accepts and prints alarm posts.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var queues = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
var aligned = new ConcurrentDictionary<string, AssetIds>();
int lastId = 0;
string alignmentQueue = app.Configuration["AssetAlignmentQueue"];
string alignmentResponseQueue = app.Configuration["AssetAlignmentResponseQueue"];

void Print(string what, string message) => Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {what}: {message}");

// The same ExternalId gets the same Uid, Id and classification Uids again.
void Align(JsonNode asset, bool detectionUnit)
{
    var ids = aligned.GetOrAdd((string)asset["ExternalId"], _ => new AssetIds(Guid.NewGuid().ToString(), detectionUnit ? Interlocked.Increment(ref lastId) : 0,
        Enumerable.Range(0, 6).Select(_ => (JsonNode)Guid.NewGuid().ToString()).ToArray()));
    asset["Uid"] = ids.Uid;
    if (!detectionUnit)
        return;
    asset["Id"] = ids.Id;
    asset["MeasurementClassifications"] = new JsonArray(ids.Classifications.Select(c => c.DeepClone()).ToArray());
    foreach (var detector in asset["Children"].AsArray())
        Align(detector, false);
}

// Messages sent to the alignment queue are taken by this server and answered on the response queue.
app.MapPost("/queues/{name}", async (string name, HttpRequest request) =>
{
    string message = await new StreamReader(request.Body).ReadToEndAsync();
    Print($"queue {name}", message);
    if (name != alignmentQueue)
    {
        queues.GetOrAdd(name, _ => new ConcurrentQueue<string>()).Enqueue(message);
        return Results.Ok();
    }
    var detectionUnits = JsonNode.Parse(message).AsArray();
    foreach (var detectionUnit in detectionUnits)
        Align(detectionUnit, true);
    Print($"queue {alignmentResponseQueue}", detectionUnits.ToJsonString());
    queues.GetOrAdd(alignmentResponseQueue, _ => new ConcurrentQueue<string>()).Enqueue(detectionUnits.ToJsonString());
    return Results.Ok();
});

// Returns and removes the waiting messages.
app.MapGet("/queues/{name}", (string name) =>
{
    var messages = new List<string>();
    if (queues.TryGetValue(name, out var queue))
        while (queue.TryDequeue(out var message))
            messages.Add(message);
    return Results.Content("[" + string.Join(",", messages) + "]", "application/json");
});

app.MapPost("/api/{assetPath}/{uid}/alarms", async (string assetPath, string uid, HttpRequest request) =>
{
    Print($"alarms of {assetPath}/{uid}{request.QueryString}", await new StreamReader(request.Body).ReadToEndAsync());
    return Results.Ok();
});

app.Run();

record AssetIds(string Uid, int Id, JsonNode[] Classifications);
