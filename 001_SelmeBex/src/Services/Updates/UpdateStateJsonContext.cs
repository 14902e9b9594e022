using System.Text.Json.Serialization;

namespace SelmeBex.Services.Updates;

[JsonSerializable(typeof(UpdateInstallRequest))]
[JsonSerializable(typeof(PendingUpdateReference))]
[JsonSerializable(typeof(UpdateReady))]
internal sealed partial class UpdateStateJsonContext : JsonSerializerContext
{
}
