using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RazvojnaMapa.Infrastructure.Vision
{
    /// <summary>Source-generated JSON context for the model manifest.
    /// Avoids runtime reflection; property names are written and read in camelCase.</summary>
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(ManifestDocument))]
    internal sealed partial class ModelManifestJsonContext : JsonSerializerContext
    {
    }
}
