/*
 * Builds a JSON object of short, pattern-checked fields for a support request: app version,
 * operating system, language, page, feature, and an optional reference and question. Each value is
 * kept only when it matches its field's pattern, so a null or nonconforming value drops its key
 * instead of failing the call.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RazvojnaMapa.Desktop.Support;

/// <summary>
/// Builds the non-personal state snapshot attached to a support request.
/// </summary>
internal static partial class SupportContext
{
    internal static string Create(string version, string language, string page, string feature, string? reference = null, string? question = null)
    {
        // Ordinal sorting makes the serialized key order fixed: app, feature, lang, os, page,
        // question, ref.
        var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        Add(values, "app", version, Token());
        Add(values, "os", OperatingSystemName(), Token());
        Add(values, "lang", language, Token());
        Add(values, "page", page, Identifier());
        Add(values, "feature", feature, Identifier());
        Add(values, "ref", reference, Reference());
        Add(values, "question", question, Identifier());
        return JsonSerializer.Serialize(values);
    }

    private static void Add(SortedDictionary<string, string> values, string key, string? value, Regex pattern)
    {
        // A value that fails its pattern is left out without an error; for example, a reference of
        // 15 hex digits or one with uppercase letters never appears in the JSON.
        if (value is not null && pattern.IsMatch(value))
            values[key] = value;
    }

    private static string OperatingSystemName()
    {
        var version = System.Environment.OSVersion.Version;
        var family = OperatingSystem.IsWindows() ? "Windows"
            : OperatingSystem.IsMacOS() ? "macOS"
            : OperatingSystem.IsLinux() ? "Linux" : "Other";
        // Gives the family, then major.minor.build, which is short enough to pass the 64-character
        // token pattern.
        return $"{family} {version.Major}.{version.Minor}.{version.Build}";
    }

    [GeneratedRegex("\\A[A-Za-z0-9 ._:+()/-]{1,64}\\z")]
    private static partial Regex Token();

    [GeneratedRegex("\\A[a-z0-9][a-z0-9._-]{0,63}\\z")]
    private static partial Regex Identifier();

    [GeneratedRegex("\\A[0-9a-f]{16}\\z")]
    private static partial Regex Reference();
}
