/*
 * Describes the workspace.json marker kept in a workspace folder. JsonFiles.ReadMarker rejects a
 * marker whose Application differs from ApplicationName and flags one whose Format is above
 * CurrentFormat.
 */
using System.Text.Json.Serialization;

namespace RazvojnaMapa.Infrastructure.Workspaces;

internal sealed record WorkspaceMarker(
    [property: JsonPropertyName("format")] int Format,
    [property: JsonPropertyName("workspaceId")] Guid WorkspaceId,
    [property: JsonPropertyName("application")] string Application,
    [property: JsonPropertyName("createdWithVersion")] string CreatedWithVersion,
    [property: JsonPropertyName("createdUtc")] DateTimeOffset CreatedUtc)
{
    public const int CurrentFormat = 1;
    public const string ApplicationName = "Mraz";
    public const string FileName = "workspace.json";
}
