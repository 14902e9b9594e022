#nullable enable

namespace SelmeBex.Domain.Updates
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(MaxDepth = 32)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SelmeBex.Domain.Updates.SignedUpdateEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SelmeBex.Domain.Updates.SignedRelease))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SelmeBex.Domain.Updates.InstallationInventory))]
    internal sealed partial class UpdateManifestJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
#nullable restore
