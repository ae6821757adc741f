using System.Text.Json.Serialization;
using EvroBex.Contracts.ApiContracts;
using EvroBex.Contracts.Desktop.Messages;

namespace EvroBex.CLI
{
    [JsonSerializable(typeof(Permissions))]
    [JsonSerializable(typeof(Ticket))]
    internal partial class SourceGenerationContext : JsonSerializerContext
    {
    }
}
