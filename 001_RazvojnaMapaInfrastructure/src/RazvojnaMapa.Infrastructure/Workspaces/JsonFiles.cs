/*
 * Writes JSON files by first writing a uniquely named temporary file next to the target and then
 * moving it over the target. It also reads a workspace's marker file and sorts the result into
 * missing, unreadable, newer format or usable. Both operations use the same indented serializer
 * options.
 */
using System.Text.Json;

namespace RazvojnaMapa.Infrastructure.Workspaces;

internal static class JsonFiles
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static void WriteAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random suffix keeps concurrent writers from sharing a temporary file, and keeping it
        // beside the target means the final move stays in the same folder.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, Options));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only cleans up when
            // writing or moving threw.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    public static (MarkerReadState State, WorkspaceMarker? Marker) ReadMarker(string folder)
    {
        var file = Path.Combine(folder, WorkspaceMarker.FileName);
        if (!File.Exists(file))
        {
            return (MarkerReadState.Missing, null);
        }

        try
        {
            var marker = JsonSerializer.Deserialize<WorkspaceMarker>(File.ReadAllText(file), Options);
            // A marker that parses but has an empty id or another application name counts as
            // unreadable, the same as broken JSON.
            if (marker == null || marker.WorkspaceId == Guid.Empty ||
                marker.Application != WorkspaceMarker.ApplicationName)
            {
                return (MarkerReadState.Unreadable, null);
            }

            // The marker is still returned for a newer format. For example, Format 2 against
            // CurrentFormat 1 gives NewerFormat, so the caller can see which workspace it is.
            return marker.Format > WorkspaceMarker.CurrentFormat
                ? (MarkerReadState.NewerFormat, marker)
                : (MarkerReadState.Ok, marker);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return (MarkerReadState.Unreadable, null);
        }
    }
}
