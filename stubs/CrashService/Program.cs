// Stands in for the crash reporting web service, which cannot be had here. It serves the two
// routes the client calls, validates each crash by its DataAnnotations and appends the valid
// ones to the file named by the CrashFile setting. Start it with --urls http://127.0.0.1:PORT.
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using CrashReporter.Model;

var app = WebApplication.Create(args);
var file = app.Configuration["CrashFile"] ?? "crashes.jsonl";
var fileLock = new object();

// Both routes bind JSON bodies only; any other content type gets 415.
app.MapPost("/api/Crash/ReportOne", (CrashModel crash) => Store(new List<CrashModel> { crash }));
app.MapPost("/api/Crash/ReportAll", (List<CrashModel> crashes) => Store(crashes));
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
