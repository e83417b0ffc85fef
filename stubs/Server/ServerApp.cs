// Stands in for the app's outside servers: builds the one web app and maps every route. Tests call
// Build(args, dataDir) with `--urls http://127.0.0.1:0` and read the State from app.Services.
using System.Text.Json;

namespace BrideZaServer;

public static class ServerApp
{
    internal static readonly JsonSerializerOptions Read = new() { PropertyNameCaseInsensitive = true };

    public static WebApplication Build(string[] args, string dataDir = null)
    {
        dataDir ??= Path.Combine(AppContext.BaseDirectory, "data");
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var state = new State(dataDir);
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        app.UseWebSockets();

        Accounts.Map(app, state);
        Sharing.Map(app, state);
        Tides.Map(app, dataDir);
        Weather.Map(app, dataDir);
        Storage.Map(app, new ObjectStore(dataDir));

        // Feedback form (FeedbackViewModel): kept in memory and logged.
        app.MapPost("/feedback", async (HttpRequest r) =>
        {
            var body = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(r.Body);
            lock (state)
                state.Feedback.Add(body);
            Console.WriteLine($"Feedback: {JsonSerializer.Serialize(body)}");
            return Results.Json(new { received = true, count = state.Feedback.Count });
        });
        // Licence server (AWSAPI.IsSubscriptionValid): always refuses.
        app.Map("/subscription/validate", () => Results.Json(new { valid = false, message = "No valid subscription" }, statusCode: 403));
        return app;
    }
}
