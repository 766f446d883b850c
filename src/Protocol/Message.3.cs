using System.Text.Json;
using System.Text.Json.Serialization;

namespace FentaRix.Core.Protocol;

[JsonPolymorphic(
    TypeDiscriminatorPropertyName = "type",
    IgnoreUnrecognizedTypeDiscriminators = false)]
[JsonDerivedType(typeof(JoinMsg), nameof(JoinMsg))]
[JsonDerivedType(typeof(LeaveMsg), nameof(LeaveMsg))]
[JsonDerivedType(typeof(ChatMsg), nameof(ChatMsg))]
[JsonDerivedType(typeof(MoveMsg), nameof(MoveMsg))]
[JsonDerivedType(typeof(KillEventMsg), nameof(KillEventMsg))]
[JsonDerivedType(typeof(PingMsg), nameof(PingMsg))]
[JsonDerivedType(typeof(PongMsg), nameof(PongMsg))]
public abstract record Message(string From = "", DateTimeOffset Ts = default)
{
    public static byte[] Encode(Message m) => JsonSerializer.SerializeToUtf8Bytes(m, m.GetType());
    public static Message Decode(byte[] json) => JsonSerializer.Deserialize<Message>(json)!;
}
