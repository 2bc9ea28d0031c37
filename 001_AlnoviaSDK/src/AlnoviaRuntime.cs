/*
 * Exposes process-wide native setup: choosing the directory the native library is loaded from, and
 * reading the library's version string once it is loaded.
 */
using Alnovia.SDK.Interop;
using static Alnovia.SDK.Interop.NativeMethods;

namespace Alnovia.SDK;

public static class AlnoviaRuntime
{
    public static void ConfigureNativeDirectory(string directory)
    {
        NativeLibraryLoader.Configure(directory);
    }

    public static unsafe string Version { get { NativeLibraryLoader.Initialize(); return NativeError.Text(alnovia_version()); } }
}
