using System.Security.Cryptography;
using System.Text.Json;

namespace DralaNix.Win.Core;

/// <summary>
/// Remembers the signed-in account and its long token so the next open goes straight to the
/// main window instead of the login screen.
///
/// This is separate from the temp key. The file is DPAPI-encrypted to this Windows account,
/// so a copied file is worthless anywhere else.
/// </summary>
public static class SessionStore
{
    /// <summary>
    /// Server is optional, so files written without it still deserialize.
    /// </summary>
    public sealed record Saved(string Username, string Token, string? Server = null);

    private static string FilePath(string? dir) => Path.Combine(dir ?? AppSettings.DefaultDir, "session.bin");

    public static bool IsSupported => OperatingSystem.IsWindows();

    public static bool Save(string username, string token, string? dir = null, string? server = null)
    {
        // Off Windows nothing is saved, so the user has to sign in again on each run.
        if (!IsSupported) return false;
        try
        {
            Directory.CreateDirectory(dir ?? AppSettings.DefaultDir);
            var json = JsonSerializer.SerializeToUtf8Bytes(new Saved(username, token, server));
            // Encrypted with no extra entropy, unlike the temp key. Any process running as this
            // Windows user can decrypt it.
            File.WriteAllBytes(FilePath(dir), ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
            return true;
        }
        catch { return false; }
    }

    public static Saved? Load(string? dir = null)
    {
        try
        {
            if (!IsSupported || !File.Exists(FilePath(dir))) return null;
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(FilePath(dir)), null, DataProtectionScope.CurrentUser);
            var saved = JsonSerializer.Deserialize<Saved>(raw);
            // A saved login without an "lj_" token counts as no login, the same rule LoginAsync
            // applies to fresh replies.
            return saved is { Token: { Length: > 0 } t } && t.StartsWith("lj_") ? saved : null;
        }
        catch { return null; }
    }

    public static void Clear(string? dir = null)
    {
        // Errors are ignored, so a file that is locked can survive sign-out.
        try { if (File.Exists(FilePath(dir))) File.Delete(FilePath(dir)); }
        catch { }
    }
}
