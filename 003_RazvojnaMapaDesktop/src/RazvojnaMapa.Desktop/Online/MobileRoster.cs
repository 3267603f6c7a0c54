/*
 * Builds and encodes the list of active children sent for mobile publication. Entries drops
 * withdrawn children and keeps at most MaxChildren in admission order. Each child gets a label
 * made of the first name plus the fewest surname text elements that tell namesakes apart.
 * Serialize writes the list as JSON. Digest hashes that same JSON, with issued fixed at zero,
 * together with a token hash.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using RazvojnaMapa.Application.Workspaces;

namespace RazvojnaMapa.Desktop.Online;

/// The roster a director's machine hands to the online service for its mobile
/// publication. Each entry names one active child by first name and as few
/// surname letters as keep the labels apart.
internal sealed record RosterEntry(Guid Id, string Label);

internal static class MobileRoster
{
    internal const int MaxChildren = 400;
    internal const int MaxGroupName = 120;

    internal static IReadOnlyList<RosterEntry> Entries(
        IEnumerable<ChildDetails> children, DateOnly today)
    {
        // Ordering by admission date, with missing dates first, and then by Id makes the cut at
        // 400 deterministic; the latest admissions are the ones dropped.
        var active = children
            .Where(child => !child.IsWithdrawn(today))
            .OrderBy(child => child.AdmissionDate ?? DateOnly.MinValue)
            .ThenBy(child => child.Id)
            .Take(MaxChildren)
            .ToList();
        var labels = new Dictionary<Guid, string>();
        // Children are grouped by first name and first surname letter, ignoring case and
        // surrounding spaces. A child alone in its group gets a one-letter label such as "Ana K.".
        foreach (var group in active.GroupBy(
            child => Key(child.FirstName) + "\0" + Key(Prefix(child.LastName, 1))))
        {
            var members = group.ToList();
            if (members.Count == 1) { labels[members[0].Id] = Label(members[0], 1); continue; }
            var longest = members.Max(child => Letters(child.LastName));
            // The letter count grows from 2 until every prefix differs or the longest surname is
            // reached. For example, Kovač and Kolar share "KO" at 2 letters but differ at 3,
            // giving "Ana Kov." and "Ana Kol.".
            var letters = 2;
            while (letters < longest && members
                .Select(child => Key(Prefix(child.LastName, letters)))
                .Distinct().Count() < members.Count) letters++;
            foreach (var distinct in members.GroupBy(
                child => Key(Prefix(child.LastName, letters))))
            {
                var cluster = distinct.ToList();
                // Children whose prefixes still match, such as those with identical surnames, get
                // suffixes (1), (2) in admission order.
                for (var i = 0; i < cluster.Count; i++)
                    labels[cluster[i].Id] = Label(cluster[i], letters)
                        + (cluster.Count > 1 ? $" ({i + 1})" : "");
            }
        }
        var comparer = StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.IgnoreCase);
        // The returned list is sorted by label ignoring case, not by admission order.
        return active.Select(child => new RosterEntry(child.Id, labels[child.Id]))
            .OrderBy(entry => entry.Label, comparer).ToList();
    }

    internal static byte[] Serialize(
        Guid workspace, string group, IReadOnlyList<RosterEntry> entries, long issued)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", 1);
            writer.WriteString("workspace", workspace.ToString("D"));
            var name = group.Trim();
            // The group name is trimmed and then cut to 120 UTF-16 characters.
            writer.WriteString("group", name.Length <= MaxGroupName ? name : name[..MaxGroupName]);
            writer.WriteNumber("issued", issued);
            writer.WriteStartArray("children");
            foreach (var entry in entries)
            {
                writer.WriteStartObject();
                writer.WriteString("id", entry.Id.ToString("D"));
                writer.WriteString("label", entry.Label);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    internal static string Digest(
        Guid workspace, string group, IReadOnlyList<RosterEntry> entries, string tokenHash)
    {
        var separator = (byte)0;
        // Issued is fixed at 0 so the digest covers only the content. A zero byte separates the
        // JSON from the ASCII token hash.
        var json = Serialize(workspace, group, entries, 0);
        var material = json.Concat(new[] { separator }).Concat(Encoding.ASCII.GetBytes(tokenHash)).ToArray();
        return Convert.ToHexStringLower(SHA256.HashData(material));
    }

    private static string Label(ChildDetails child, int letters)
    {
        var first = child.FirstName.Trim();
        var last = child.LastName.Trim();
        // Without a surname, the label is just the first name. A surname shown in full drops the
        // trailing period, so "Li" at 2 letters stays "Li".
        if (last.Length == 0) return first;
        var shown = Prefix(last, letters);
        var surname = shown.Length >= last.Length ? last : shown + ".";
        return first.Length == 0 ? surname : first + " " + surname;
    }

    private static string Prefix(string value, int count)
    {
        var trimmed = value.Trim();
        var iterator = StringInfo.GetTextElementEnumerator(trimmed);
        var counted = 0;
        var length = 0;
        // Counts text elements rather than chars, so combining marks and surrogate pairs stay
        // whole. A count past the end returns the whole trimmed string, and a count of zero
        // returns an empty string.
        while (counted < count && iterator.MoveNext())
        {
            counted++;
            length = iterator.ElementIndex + ((string)iterator.Current).Length;
        }
        return trimmed[..length];
    }

    private static int Letters(string value) => new StringInfo(value.Trim()).LengthInTextElements;
    private static string Key(string value) => value.Trim().ToUpperInvariant();
}
