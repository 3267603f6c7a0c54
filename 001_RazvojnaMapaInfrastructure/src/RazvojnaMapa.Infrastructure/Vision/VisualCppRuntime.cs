using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RazvojnaMapa.Infrastructure.Vision;

/// <summary>
/// Resolves the four Visual C++ runtime libraries ONNX Runtime needs before ONNX Runtime
/// itself is loaded. When the copies in the system directory are missing or too old, the
/// libraries stored under <see cref="FolderName"/> next to the executable are loaded
/// instead. When those cannot be loaded either, the runtime is reported as missing.
/// </summary>
internal static class VisualCppRuntime
{
    /// <summary>
    /// The subdirectory of the application directory that holds the bundled libraries.
    /// </summary>
    internal const string FolderName = "VCRuntime";

    /// <summary>
    /// The runtime libraries that are checked in the system directory and loaded from the
    /// bundled folder, in this order.
    /// </summary>
    internal static readonly string[] Libraries =
    [
        "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll", "msvcp140_1.dll",
    ];

    /// <summary>
    /// The lowest file version of the system copies that is accepted.
    /// </summary>
    internal static readonly Version MinimumVersion = new(14, 40, 0, 0);
    static readonly Lock Gate = new();

    // Guarded by Gate; the runtime is resolved once per process.
    static string? _source;

    /// <summary>
    /// Skips the system copies and loads the bundled ones.
    /// </summary>
    internal static bool ForceBundled { get; set; }

    /// <summary>
    /// How the runtime was resolved in this process, or null before <see cref="Ensure"/>.
    /// </summary>
    internal static string? Source => _source;

    /// <summary>
    /// Resolves the runtime, once per process, and says how: <c>system</c> (the system
    /// copies are used, nothing is loaded), <c>bundled</c> (ours, loaded now), <c>missing</c>
    /// (neither is used). Windows only; elsewhere <c>system</c> is reported and nothing is
    /// loaded.
    /// </summary>
    internal static string Ensure(string applicationDirectory)
    {
        // The whole resolution runs under the lock, so concurrent callers load at most once and
        // all see the same result.
        lock (Gate)
        {
            // Every outcome is cached, "missing" included. Setting ForceBundled after the first
            // call has no effect.
            if (_source is not null)
            {
                return _source;
            }

            if (!OperatingSystem.IsWindows())
            {
                return _source = "system";
            }

            if (!ForceBundled && CentralRuntimeUsable())
            {
                return _source = "system";
            }

            var directory = Path.Combine(applicationDirectory, FolderName);

            try
            {
                // Libraries load in list order. A failure partway leaves the earlier ones loaded,
                // yet "missing" is reported.
                foreach (var library in Libraries)
                {
                    NativeLibrary.Load(Path.Combine(directory, library));
                }

                return _source = "bundled";
            }
            catch (Exception exception) when (
                exception is DllNotFoundException or BadImageFormatException or IOException)
            {
                return _source = "missing";
            }
        }
    }

    /// <summary>
    /// Whether every library is present in the system directory with a file version of at
    /// least <see cref="MinimumVersion"/>.
    /// </summary>
    internal static bool CentralRuntimeUsable()
    {
        try
        {
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);

            foreach (var library in Libraries)
            {
                var path = Path.Combine(system, library);

                if (!File.Exists(path))
                {
                    return false;
                }

                var version = FileVersionInfo.GetVersionInfo(path);
                var found = new Version(
                    version.FileMajorPart, version.FileMinorPart,
                    version.FileBuildPart, version.FilePrivatePart);

                if (found < MinimumVersion)
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }
}
