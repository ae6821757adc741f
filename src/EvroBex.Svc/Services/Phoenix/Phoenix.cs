using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace EvroBex.Svc.Services.Phoenix;

public static class Phoenix
{
    public static readonly string Reply = "phx_reply";
    public static readonly string Close = "phx_close";
    public static readonly string Error = "phx_error";
    public static readonly string Join = "phx_join";
    public static readonly string Leave = "phx_leave";

    private static int _refCounter;

    private static readonly JsonSerializerSettings serializeSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    public static PhoenixEnvelope MakeEnvelope(string topic, string @event, string @ref = null, object message = null)
    {
        return new PhoenixEnvelope(@ref ?? MakeRef(), topic, @event, message);
    }

    public static string Serialize(PhoenixEnvelope envelope)
    {
        return JsonConvert.SerializeObject(envelope, serializeSettings);
    }

    public static PhoenixEnvelope Deserialize(string json)
    {
        return JsonConvert.DeserializeObject<PhoenixEnvelope>(json);
    }

    public static PhoenixEnvelope Deserialize(ReadOnlySpan<byte> json)
    {
        return Deserialize(System.Text.Encoding.UTF8.GetString(json));
    }

    private static string MakeRef() => Interlocked.Increment(ref _refCounter).ToString();
}
