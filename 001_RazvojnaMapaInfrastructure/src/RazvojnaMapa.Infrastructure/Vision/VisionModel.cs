using System.Collections.Generic;

namespace RazvojnaMapa.Infrastructure.Vision;

/// <summary>One model the host can detect with. The two built-in descriptors are
/// taken from the model manifest's own values.</summary>
/// <param name="File">bundled ONNX file name, relative to the models folder.</param>
/// <param name="Version">model version.</param>
/// <param name="Decoder">output decoder.</param>
/// <param name="Hash">sha256 of the bundled file, exactly as the manifest records it.</param>
/// <param name="FileSize">byte length of the bundled file, as the manifest records it.</param>
/// <param name="Edge">edge length in pixels.</param>
/// <param name="Face">whether the model detects faces.</param>
internal sealed record VisionModel(
    string File,
    string Version,
    string Decoder,
    string Hash,
    int FileSize,
    int Edge,
    bool Face)
{
    /// <summary>Whether the model is built in memory rather than loaded from disk.</summary>
    public bool Dynamic { get; init; }

    /// <summary>
    /// Folder name that a model's File is resolved against.
    /// </summary>
    public const string BundledDirectoryName = "Models";

    /// <summary>Person detector, taken from the manifest entry "person-detector".</summary>
    public static VisionModel PersonDetector { get; } = ModelManifest.ToVisionModel(ModelManifest.Get("person-detector"));

    /// <summary>Face detector, taken from the manifest entry "face-detector".</summary>
    public static VisionModel FaceDetector { get; } = ModelManifest.ToVisionModel(ModelManifest.Get("face-detector"));
}

/// <summary>The model manifest bundled beside the models: its version and its
/// model entries.</summary>
internal sealed record ManifestDocument(
    int ManifestVersion,
    IReadOnlyList<ManifestModel> Models);

/// <summary>One model entry of the manifest: identity, presence, asset address,
/// input contract, licence, redistribution status.</summary>
internal sealed record ManifestModel(
    string Id,
    string DisplayName,
    bool Mandatory,
    string Version,
    string FileName,
    string Sha256,
    long Size,
    string Decoder,
    ManifestInput Input,
    ManifestLicense License,
    ManifestRedistribution Redistribution);

/// <summary>
/// Input contract of a model as the manifest lists it: the tensor element type and the shape.
/// </summary>
internal sealed record ManifestInput(
    string ElementType,
    IReadOnlyList<int> Shape);

internal sealed record ManifestLicense(
    string Spdx,
    string File);

/// <param name="Status">redistribution status of the model file.</param>
internal sealed record ManifestRedistribution(
    string Status);
