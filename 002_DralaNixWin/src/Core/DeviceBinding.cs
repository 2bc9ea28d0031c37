using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DralaNix.Win.Core;

/// <summary>
/// One stable id per Windows installation, sent with every request so the server can
/// limit how many machines use one account. It identifies the machine, not the person.
/// </summary>
public static class DeviceBinding
{
    public const int MaxDevicesPerAccount = 3;

    /// <summary>
    /// Computed once per process and lazily, so the registry or file is touched only on first use.
    /// </summary>
    private static readonly Lazy<string> _id = new(Compute);
    public static string DeviceId => _id.Value;

    private static string Compute()
    {
        var machine = MachineGuid() ?? Fallback();
        // The raw machine GUID is never sent. The server gets the first 32 hex characters of a
        // salted SHA-256, in lower case.
        return Convert.ToHexString(SHA256.HashData(
                   Encoding.UTF8.GetBytes("dralanix.device.v1|" + machine)))[..32]
               .ToLowerInvariant();
    }

    private static string? MachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Any failure here, or running off Windows, falls through to the file-based id.
            return k?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }

    // Only used when the guid is unreadable: a random id stored in local app data.
    private static string Fallback()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DralaNix");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "device.id");
        // After the first run the id is reused, so the device count stays stable. Deleting the
        // file yields a new device.
        if (File.Exists(file)) return File.ReadAllText(file).Trim();
        var id = Guid.NewGuid().ToString();
        File.WriteAllText(file, id);
        return id;
    }
}
