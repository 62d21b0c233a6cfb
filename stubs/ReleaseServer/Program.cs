// A stand-in for the release server: it serves one release folder, as it is at each request, as the
// launcher's manifest, files and release event stream.
// Start: dotnet run --project stubs/ReleaseServer -- RELEASE_FOLDER --urls http://127.0.0.1:5000
using System.Security.Cryptography;
using Conquer.Launcher;

if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: ReleaseServer RELEASE_FOLDER [--urls http://127.0.0.1:5000]");
    return 2;
}

var folder = Path.GetFullPath(args[0]);
var app = WebApplication.CreateBuilder(args[1..]).Build();

// Every file in the folder and its subfolders; files under launcher/ are the launcher's own.
ClientManifest Manifest() => new([.. Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
    .Select(path => Path.GetRelativePath(folder, path).Replace('\\', '/'))
    .Order(StringComparer.Ordinal)
    .Select(relativePath =>
    {
        using var file = File.OpenRead(Path.Combine(folder, relativePath));
        return new ClientManifestEntry(relativePath, file.Length, Convert.ToHexString(SHA256.HashData(file)));
    })]);

app.MapGet("/manifest.json", () => Results.Text(Manifest().ToJson(), "application/json"));

// Announces the release on connect and whenever it changes; the comment line sent at every look
// keeps the launcher's 65-second read limit from closing the stream.
app.MapGet("/events", async (HttpResponse response, CancellationToken cancellationToken) =>
{
    response.ContentType = "text/event-stream";
    string? announced = null;
    try
    {
        while (true)
        {
            var release = ClientVerificationCache.GetManifestSha256(Manifest());
            await response.WriteAsync(release == announced
                ? ": no new release\n"
                : $"event: release\ndata: {release}\n\n", cancellationToken);
            await response.Body.FlushAsync(cancellationToken);
            announced = release;
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
        }
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
    }
});

app.MapGet("/{**path}", (string path) =>
{
    var file = Path.GetFullPath(Path.Combine(folder, path));
    return file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file)
        ? Results.File(file, "application/octet-stream")
        : Results.NotFound();
});

app.Run();
return 0;
