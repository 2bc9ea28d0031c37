using Avalonia.Platform;

namespace DralaNix.Win;

/// <summary>
/// The personas copied into an empty library on first run. The images are blank placeholders
/// shipped as assets.
/// </summary>
public static class DemoData
{
    public static IEnumerable<(string name, string file, Func<Stream> open)> Seed() =>
        new[] { ("马克", "mark.png"), ("艾琳", "irene.png") }.Select(p => (p.Item1, p.Item2,
            (Func<Stream>)(() => AssetLoader.Open(new Uri("avares://DralaNix/Assets/Personas/" + p.Item2)))));
}
