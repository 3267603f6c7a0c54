/*
 * Reads the JSON model inventory embedded in the assembly, once, on first use, and rejects any
 * version but 1. Get finds an entry by id, and ToVisionModel checks the decoder and input shape
 * before building a VisionModel.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RazvojnaMapa.Infrastructure.Vision;

/// <summary>The machine-readable model inventory embedded in the application.</summary>
internal static class ModelManifest
{
    public const string ResourceName = "RazvojnaMapa.Models.manifest.json";
    public const string PersonDetectorId = "person-detector";
    public const string FaceDetectorId = "face-detector";

    /// <summary>
    /// Lazy's default mode caches a load exception, so a bad manifest fails the same way on every
    /// access.
    /// </summary>
    private static readonly Lazy<ManifestDocument> Document = new(Load);

    public static IReadOnlyList<ManifestModel> Models => Document.Value.Models;

    /// <summary>
    /// SingleOrDefault throws if two entries share an id.
    /// </summary>
    public static ManifestModel Get(string id) =>
        Models.SingleOrDefault(model => model.Id == id)
        ?? throw new InvalidOperationException($"The model manifest has no entry '{id}'.");

    /// <summary>Converts a manifest entry into the model contract used by the decoders.</summary>
    public static VisionModel ToVisionModel(ManifestModel entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The YuNet face detector may also declare a variant whose width and
        // height are both symbolic.
        var (face, fixedEdge) = entry.Decoder switch
        {
            "yunet-v1" => (true, 640),
            "mediapipe-person-v1" => (false, 224),
            _ => throw new InvalidOperationException(
                $"Model '{entry.Id}' uses unknown decoder '{entry.Decoder}'."),
        };
        IReadOnlyList<int>? shape = entry.Input.Shape;
        // Only a face entry with shape [1, 3, -1, -1] counts as dynamic.
        bool dynamic = face && shape is { Count: 4 } && shape[0] == 1 && shape[1] == 3
            && shape[2] == -1 && shape[3] == -1;
        // A symbolic edge cannot be checked here; the session load compares it
        // against the model's own input dimensions.
        if (entry.Input.ElementType != "float32" || shape is not { Count: 4 }
            || shape[0] != 1 || shape[1] != 3
            || !dynamic && (shape[2] != shape[3] || shape[2] != fixedEdge))
        {
            // For example, a person entry declaring [1, 3, 256, 256] is rejected because its
            // decoder requires 224.
            throw new InvalidOperationException(
                $"Model '{entry.Id}' declares an input shape the decoder does not support.");
        }
        // The checked cast throws OverflowException for a size over int.MaxValue.
        return new VisionModel(
            entry.FileName,
            entry.Version,
            entry.Decoder,
            entry.Sha256,
            checked((int)entry.Size),
            fixedEdge,
            face)
        { Dynamic = dynamic };
    }

    /// <summary>
    /// A JSON document of just null deserializes to null and is reported as empty.
    /// </summary>
    internal static ManifestDocument Parse(Stream json) =>
        JsonSerializer.Deserialize(json, ModelManifestJsonContext.Default.ManifestDocument)
        ?? throw new InvalidOperationException("The model manifest is empty.");

    private static ManifestDocument Load()
    {
        using Stream stream = typeof(ModelManifest).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("The embedded model manifest is missing.");
        ManifestDocument document = Parse(stream);
        if (document.ManifestVersion != 1)
        {
            throw new InvalidOperationException(
                $"Unsupported model manifest version {document.ManifestVersion}.");
        }
        return document;
    }
}
