/*
 * Messages are turned into UTF-8 JSON bytes and back, with a "type" property naming the concrete
 * record so the right subclass is rebuilt. Encode and Decode are the only conversion points, and
 * the attribute list sets which subclasses can be sent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FentaRix.Core.Protocol;

// The type values are the class names, so renaming a subclass changes what goes on the wire. A
// type value that is not listed makes deserialization throw instead of being skipped.
[JsonPolymorphic(
    TypeDiscriminatorPropertyName = "type",
    IgnoreUnrecognizedTypeDiscriminators = false)]
[JsonDerivedType(typeof(InfoMsg), nameof(InfoMsg))]
[JsonDerivedType(typeof(LeaveMsg), nameof(LeaveMsg))]
[JsonDerivedType(typeof(MouseMoveMsg), nameof(MouseMoveMsg))]
[JsonDerivedType(typeof(PingMsg), nameof(PingMsg))]
[JsonDerivedType(typeof(PongMsg), nameof(PongMsg))]
[JsonDerivedType(typeof(ServerInfoMsg), nameof(ServerInfoMsg))]
[JsonDerivedType(typeof(KeepAliveMsg), nameof(KeepAliveMsg))]
[JsonDerivedType(typeof(EnterMsg), nameof(EnterMsg))]
[JsonDerivedType(typeof(MouseMotionMsg), nameof(MouseMotionMsg))]
[JsonDerivedType(typeof(MouseButtonMsg), nameof(MouseButtonMsg))]
[JsonDerivedType(typeof(WheelMsg), nameof(WheelMsg))]
[JsonDerivedType(typeof(KeyMsg), nameof(KeyMsg))]
[JsonDerivedType(typeof(PointerCaptureMsg), nameof(PointerCaptureMsg))]
[JsonDerivedType(typeof(ClipboardDataMsg), nameof(ClipboardDataMsg))]
[JsonDerivedType(typeof(ClipboardRequestMsg), nameof(ClipboardRequestMsg))]
[JsonDerivedType(typeof(LockScreenMsg), nameof(LockScreenMsg))]
[JsonDerivedType(typeof(StayAwakeMsg), nameof(StayAwakeMsg))]
[JsonDerivedType(typeof(FindCursorMsg), nameof(FindCursorMsg))]
[JsonDerivedType(typeof(FileSendMsg), nameof(FileSendMsg))]
[JsonDerivedType(typeof(FileChunkMsg), nameof(FileChunkMsg))]
[JsonDerivedType(typeof(FileAckMsg), nameof(FileAckMsg))]
[JsonDerivedType(typeof(FileDoneMsg), nameof(FileDoneMsg))]
[JsonDerivedType(typeof(FileCancelMsg), nameof(FileCancelMsg))]
[JsonDerivedType(typeof(ScreenWatchMsg), nameof(ScreenWatchMsg))]
[JsonDerivedType(typeof(ScreenFrameMsg), nameof(ScreenFrameMsg))]
[JsonDerivedType(typeof(ScreenFrameAckMsg), nameof(ScreenFrameAckMsg))]
[JsonDerivedType(typeof(ScreenProblemMsg), nameof(ScreenProblemMsg))]
public abstract partial record Message(string From = "", DateTimeOffset Ts = default)
{
    // Passing typeof(Message) makes the serializer write the "type" property. A PingMsg, for
    // example, starts with "type":"PingMsg".
    public static byte[] Encode(Message m) => JsonSerializer.SerializeToUtf8Bytes(m, typeof(Message));
    // The null-forgiving operator only silences the compiler. A JSON null literal still returns
    // null here.
    public static Message Decode(byte[] json) => JsonSerializer.Deserialize<Message>(json)!;
}
