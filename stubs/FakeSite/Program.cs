// Stands in for the maker's site, on this machine (point BELSAREL_SITE at it):
//   POST /api/install-count    records an install count (printed as one JSON line, kept)
//   GET  /api/install-count    the counts received, as a JSON array
//   GET  /api/updates/{product} the update feed: {"version","url","notes"}, 404 without --version
//   GET  /downloads/{product}-{version}.tar.gz  --build-folder packed as a .tar.gz
// dotnet run --project stubs/FakeSite -- --urls http://127.0.0.1:5080 [--version 1.2.0 --build-folder DIR]
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO.Compression;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);   // stdout: the counts
var app = builder.Build();
string? version = app.Configuration["version"];
byte[]? archive = null;
if (app.Configuration["build-folder"] is { } buildFolder)
{
    using var packed = new MemoryStream();
    using (var zipped = new GZipStream(packed, CompressionLevel.Fastest, leaveOpen: true))
        TarFile.CreateFromDirectory(buildFolder, zipped, includeBaseDirectory: false);
    archive = packed.ToArray();
}

var counts = new ConcurrentQueue<JsonElement>();
app.MapPost("/api/install-count", (JsonElement count) =>
{
    Console.WriteLine(JsonSerializer.Serialize(count));
    counts.Enqueue(count.Clone());
    return Results.Ok();
});
app.MapGet("/api/install-count", () => counts.ToArray());

app.MapGet("/api/updates/{product}", (string product, HttpRequest request) => version is null
    ? Results.NotFound()
    : Results.Json(new
    {
        version,
        url = $"{request.Scheme}://{request.Host}/downloads/{product}-{version}.tar.gz",
        notes = $"Version {version} for {product}.",
    }));
app.MapGet("/downloads/{name}", (string name) => archive != null && name.EndsWith($"-{version}.tar.gz")
    ? Results.File(archive, "application/gzip", name)
    : Results.NotFound());

app.Run();
