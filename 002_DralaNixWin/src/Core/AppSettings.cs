using System.Text.Json;

namespace DralaNix.Win.Core;

/// <summary>
/// The customer's choices, kept as settings.json in the per-user DralaNix folder, the same folder
/// DeviceBinding keeps device.id in. A missing or unreadable file gives the defaults.
/// </summary>
public sealed class AppSettings
{
    /// <summary>%LOCALAPPDATA%\DralaNix on Windows, ~/.local/share/DralaNix on Linux.</summary>
    public static string DefaultDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DralaNix");

    private static string FilePath => Path.Combine(DefaultDir, "settings.json");

    public bool DeveloperMode { get; set; }
    public bool TestMode { get; set; }
    public bool PreferStoredKey { get; set; }
    public double? LastBalance { get; set; }
    public string CustomerServiceUrl { get; set; } = "";
    public string PerfMode { get; set; } = "auto";
    public bool OverseasUseDomestic { get; set; }
    public bool Mirror { get; set; }
    public bool DisconnectWhenIdle { get; set; }
    public bool LowBalanceAlert { get; set; } = true;   // the UI shows it as 常开
    public bool AutoBrighten { get; set; }
    public bool ConsentChecked { get; set; }
    public string BackendUrl { get; set; } = "";
    public string SelectedPersonaId { get; set; } = "";

    public static AppSettings Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Rewrites the whole file on every change. A failed write is ignored; the values stay in memory.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(DefaultDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
