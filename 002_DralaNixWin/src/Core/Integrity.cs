using System.Security.Cryptography;

namespace DralaNix.Win.Core;

/// <summary>
/// Hashes our own executable and tells the server which build this is.
///
/// This is NOT tamper protection — anything running on the machine can be rewritten and
/// rehashed. It only identifies the build.
/// </summary>
public static class Integrity
{
    /// <summary>
    /// Empty until the hash finishes. AuthClient skips the build header while it is empty.
    /// </summary>
    public static string BuildId { get; private set; } = "";
    public static bool? Passed { get; private set; }
    /// <summary>Raised on a background thread once the check has set Passed.</summary>
    public static event Action? Finished;

    public static void OverrideForTests(bool? value) => Passed = value;

    public static void RunInBackground()
    {
        // Fire and forget: startup does not wait, and any exception is recorded as Passed = false.
        _ = Task.Run(() =>
        {
            try
            {
                var path = Environment.ProcessPath;
                if (path == null || !File.Exists(path)) { Passed = false; return; }
                using var sha = SHA256.Create();
                using var fs = File.OpenRead(path);
                // The first 40 hex characters of the executable's SHA-256, in lower case.
                BuildId = Convert.ToHexString(sha.ComputeHash(fs))[..40].ToLowerInvariant();
                Passed = true;
            }
            catch { Passed = false; }
            finally { Finished?.Invoke(); }
        });
    }
}
