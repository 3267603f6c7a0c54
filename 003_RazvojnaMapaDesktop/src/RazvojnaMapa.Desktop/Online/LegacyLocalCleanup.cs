/*
 * Removes leftovers of an earlier local-upload setup. CleanState deletes known state files and the
 * staging folder in a given directory. RunHelper, entered through the helper verb, deletes Windows
 * Firewall rules tagged with a marker derived from the installation root. Expected IO, permission
 * and COM failures are either swallowed or turned into exit codes.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace RazvojnaMapa.Desktop.Online;

/// One-shot disposal of artifacts from the earlier loopback-based integration,
/// run on top of an existing installation that Velopack updates in place.
[SupportedOSPlatform("windows")]
internal static class LegacyLocalCleanup
{
    internal const string HelperVerb = "--mraz-firewall";
    private const string Grouping = "Mraz local upload";

    /// Safe to invoke unconditionally at every launch.
    internal static void CleanState(string directory)
    {
        // An empty or missing directory means there is nothing to clean. Each file delete ignores
        // its own IO and permission errors, so one locked file does not stop the rest.
        if (directory.Length == 0 || !Directory.Exists(directory)) return;
        foreach (var file in new[] { "local-port", "firewall-declined",
                                     "diagnostics.log", "diagnostics.log.1" })
            TryDelete(Path.Combine(directory, file));
        var staging = Path.Combine(directory, "local-inbox");
        if (!Directory.Exists(staging)) return;
        try
        {
            // A staging folder that still holds any .cfg file is left as it is. Otherwise it is
            // deleted with everything in it.
            if (Directory.EnumerateFiles(staging, "*.cfg").Any()) return;
            Directory.Delete(staging, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    internal static int RunHelper(string[] args)
    {
        // Only args[1] is checked; any other shape returns exit code 2.
        if (args.Length < 2 || args[1] != "remove") return 2;
        try
        {
            var prefix = Marker(InstallationKey);
            var firewall = (dynamic)Activator.CreateInstance(
                Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true)!)!;
            // Names are collected first and removed afterwards, so the rule collection is not
            // changed while it is being enumerated.
            var doomed = new List<string>();
            foreach (dynamic rule in (System.Collections.IEnumerable)firewall.Rules)
                if ((string)rule.Grouping == Grouping
                    && ((string)rule.Description)?.Contains(prefix, StringComparison.Ordinal) == true)
                    doomed.Add((string)rule.Name);
            foreach (var name in doomed) firewall.Rules.Remove(name);
            return 0;
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException
            or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // COM, permission or late-binding failures, such as lacking rights to change the
            // firewall, give exit code 5.
            return 5;
        }
    }

    private static string InstallationKey
    {
        get
        {
            var exe = Environment.ProcessPath
                ?? Path.Combine(AppContext.BaseDirectory, "RazvojnaMapa.exe");
            // Goes two directory levels up from the executable, so
            // C:\Apps\Mapa\current\RazvojnaMapa.exe gives C:\Apps\Mapa. If no parent exists, the
            // executable path itself is used.
            var root = Path.GetDirectoryName(Path.GetDirectoryName(exe)) ?? exe;
            return "RazvojnaMapaNext|" + root;
        }
    }

    /// <summary>
    /// Uppercasing the key makes the hash ignore path casing. Only the first 8 hash bytes are kept,
    /// giving 16 lowercase hex digits after the prefix.
    /// </summary>
    internal static string Marker(string installationKey) =>
        "mraz-local-1:" + Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(installationKey.ToUpperInvariant()))[..8]);

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
