// Stands in for the crash reporting web service, which cannot be had here. It serves the two
// routes the client calls, validates each crash by its DataAnnotations and appends the valid
// ones to the file named by the CrashFile setting. Start it with --urls http://127.0.0.1:PORT.
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using CrashReporter.Model;

var app = WebApplication.Create(args);
var file = app.Configuration["CrashFile"] ?? "crashes.jsonl";
var fileLock = new object();

// The body is read as JSON whatever its content type: Report(CrashModel) sends text/plain.
app.MapPost("/api/Crash/ReportOne", async (HttpRequest request) =>
    Store(new List<CrashModel> { await JsonSerializer.DeserializeAsync<CrashModel>(request.Body, JsonSerializerOptions.Web) }));
app.MapPost("/api/Crash/ReportAll", async (HttpRequest request) =>
    Store(await JsonSerializer.DeserializeAsync<List<CrashModel>>(request.Body, JsonSerializerOptions.Web)));
app.Run();

// Stores nothing of a request that holds any invalid crash.
IResult Store(List<CrashModel> crashes)
{
    if (crashes == null || crashes.Any(crash => crash == null || !Validator.TryValidateObject(crash, new ValidationContext(crash), null, true)))
    {
        return Results.BadRequest();
    }
    lock (fileLock)
    {
        foreach (var crash in crashes)
        {
            File.AppendAllText(file, JsonSerializer.Serialize(crash) + Environment.NewLine);
            Console.WriteLine($"{crash.ApplicationName} {crash.Version}: {crash.Message}");
        }
    }
    return Results.Ok();
}
