using DrasaRo.Platform;

namespace DrasaRo.Tests;

/// <summary>Starts the app once for the tests of the "app" collection as host/ does, with $HOME an empty folder,
/// and waits until its start has run.</summary>
public sealed class AppFixture : IDisposable
{
    public string Home { get; } = Directory.CreateTempSubdirectory("drasaro-home-").FullName;
    public Phone Phone { get; }
    /// <summary>stubs/Server, in-process on a free loopback port; BRIDEZA_SERVER points the app at it.</summary>
    public Microsoft.AspNetCore.Builder.WebApplication Server { get; } = BrideZaServer.ServerApp.Build(["--urls", "http://127.0.0.1:0"]);
    public string ServerUrl { get; }

    public AppFixture()
    {
        Server.StartAsync().GetAwaiter().GetResult();
        ServerUrl = Server.Urls.First();
        Environment.SetEnvironmentVariable("BRIDEZA_SERVER", ServerUrl);
        Environment.SetEnvironmentVariable("HOME", Home);
        Phone = new Phone();
        Phone.Start(MauiProgram.CreateMauiApp);
        Phone.Loop.WaitIdle(TimeSpan.FromSeconds(60));
    }

    public void Dispose()
    {
        Phone.Stop();
        Phone.Loop.Stop();
        Server.StopAsync().GetAwaiter().GetResult();
    }
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;
