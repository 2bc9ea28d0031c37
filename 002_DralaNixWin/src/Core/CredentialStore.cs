/*
 * Keeps one temporary key on disk, encrypted with DPAPI for the current user plus a fixed entropy
 * string; TrySave validates before writing and Load returns null on any failure.
 */
using System.Security.Cryptography;
using System.Text;

namespace DralaNix.Win.Core;

/// <summary>
/// A temporary key, encrypted to THIS Windows account with DPAPI.
/// The copied file is worthless on any other machine or account.
/// </summary>
public static class CredentialStore
{
    private static string FilePath(string? dir) => Path.Combine(dir ?? AppSettings.DefaultDir, "temp-key.bin");

    public static bool IsSupported => OperatingSystem.IsWindows();

    public static bool TrySave(string key, out string message, string? dir = null)
    {
        key = key.Trim();
        // Checked first and case-insensitively so a permanent key gets its own refusal; the tk-
        // check below is case-sensitive and needs at least 8 characters.
        if (key.StartsWith("uk-", StringComparison.OrdinalIgnoreCase))
        {
            message = "这是永久密钥，不能存进客户端。请只粘贴 tk- 开头的临时密钥。";
            return false;
        }
        if (!key.StartsWith("tk-") || key.Length < 8)
        {
            message = "请粘贴 tk- 开头的临时密钥。";
            return false;
        }
        if (!IsSupported) { message = "加密存储只在 Windows 上可用，这台机器不保存。"; return false; }
        try
        {
            Directory.CreateDirectory(dir ?? AppSettings.DefaultDir);
            File.WriteAllBytes(FilePath(dir), Protect(Encoding.UTF8.GetBytes(key)));
            message = "已加密保存到本机。";
            return true;
        }
        catch (Exception e) { message = "保存失败：" + Brand.Scrub(e.Message); return false; }
    }

    public static string? Load(string? dir = null)
    {
        try
        {
            if (!IsSupported || !File.Exists(FilePath(dir))) return null;
            var key = Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(FilePath(dir))));
            // A file that decrypts to anything without the tk- prefix is treated as no key.
            return key.StartsWith("tk-") ? key : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Unprotect must use the same entropy; changing it makes saved files undecryptable, and Load
    /// then returns null.
    /// </summary>
    private static byte[] Protect(byte[] data) =>
        ProtectedData.Protect(data, Encoding.UTF8.GetBytes("dralanix.temp-key.v1"), DataProtectionScope.CurrentUser);

    private static byte[] Unprotect(byte[] data) =>
        ProtectedData.Unprotect(data, Encoding.UTF8.GetBytes("dralanix.temp-key.v1"), DataProtectionScope.CurrentUser);
}
