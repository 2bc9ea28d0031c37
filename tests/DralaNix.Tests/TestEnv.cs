using System.Runtime.CompilerServices;
using DralaNix.Server;
using Microsoft.AspNetCore.Builder;

// The app keeps its settings, personas and logs in one per-user folder; tests take turns with it.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DralaNix.Tests;

/// <summary>
/// Test-wide environment: the app's per-user folder goes to a private temp folder, and the server
/// address resolves to a closed local port unless a test hands the view model its own AuthClient.
/// </summary>
static class TestEnv
{
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Directory.CreateTempSubdirectory("dralanix-tests-").FullName);
        Environment.SetEnvironmentVariable("DRALANIX_SERVER", "http://127.0.0.1:9");
    }

    /// <summary>The server stand-in hosted in-process on a free loopback port, with its seeded store.</summary>
    public static async Task<(WebApplication App, Store Store, string Url)> StartServerAsync()
    {
        var store = Store.Load();
        var app = StubServer.Build("http://127.0.0.1:0", store);
        await app.StartAsync();
        return (app, store, app.Urls.First());
    }
}
