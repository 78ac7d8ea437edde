// STAND-IN for the model hub (Hugging Face style) that ModelDownloadService talks to: it lists a repository's
// files and serves them from a local folder instead of the internet. Point Llama:ModelHubUrl at it.
//   model-hub --root DIR --urls http://127.0.0.1:PORT
//   GET /api/models/{owner}/{name}                  {"id":"owner/name","siblings":[{"rfilename":"…"}]} (404 when DIR/owner/name is absent)
//   GET /{owner}/{name}/resolve/main/{file}         the file's bytes, with Content-Length
var builder = WebApplication.CreateSlimBuilder(args); // --urls and --root are read as configuration
builder.Logging.ClearProviders();
var app = builder.Build();
if (string.IsNullOrWhiteSpace(app.Configuration["root"]) || !Directory.Exists(app.Configuration["root"]))
{
    Console.Error.WriteLine("model-hub: --root DIR must name an existing folder");
    return 1;
}
var root = Path.GetFullPath(app.Configuration["root"]!);

// A path under root only: "..", absolute or rooted parts are refused.
string? Inside(params string[] parts)
{
    var path = Path.GetFullPath(Path.Combine([root, .. parts]));
    return path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? path : null;
}

app.MapGet("/api/models/{owner}/{name}", (string owner, string name) =>
{
    if (Inside(owner, name) is not { } dir || !Directory.Exists(dir))
        return Results.Json(new { error = "Repository not found" }, statusCode: 404);
    var siblings = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/')).Order(StringComparer.Ordinal)
        .Select(f => new { rfilename = f }).ToList();
    return Results.Json(new { id = $"{owner}/{name}", siblings });
});

app.MapGet("/{owner}/{name}/resolve/main/{**file}", (string owner, string name, string file) =>
    Inside(owner, name) is { } dir && Inside(owner, name, file) is { } path && path.StartsWith(dir + Path.DirectorySeparatorChar) && File.Exists(path)
        ? Results.File(path, "application/octet-stream")
        : Results.Json(new { error = "Entry not found" }, statusCode: 404));

Console.WriteLine($"model-hub: serving {root}");
await app.RunAsync();
return 0;
