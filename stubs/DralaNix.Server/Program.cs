// Stand-in for the product's account / billing / agent server (not the product's own server).
// dotnet DralaNix.Server.dll [port]  |  --urls URL  |  ASPNETCORE_URLS=URL   (default http://127.0.0.1:5080)
namespace DralaNix.Server;

static class Program
{
    static void Main(string[] args)
    {
        var urls = new ConfigurationBuilder().AddEnvironmentVariables("ASPNETCORE_").AddCommandLine(args).Build()["urls"];
        var url = args.Length > 0 && int.TryParse(args[0], out var port) ? $"http://127.0.0.1:{port}" : urls ?? "http://127.0.0.1:5080";
        StubServer.Build(url, Store.Load()).Run();
    }
}
