/*
 * Message records for a helper's introduction, ping timing and pointer movement; HelperComputer
 * sends InfoMsg right after the SecureChannel handshake.
 */
namespace FentaRix.Core.Protocol;

public abstract partial record Message;

public sealed record InfoMsg(string Name, int Width, int Height, OsKind Os, bool IsLaptop,
    ClipboardKinds Accepts, string Version = "")
    : Message;

/// <summary>
/// Reply to <see cref="InfoMsg"/>.
/// </summary>
public sealed record ServerInfoMsg(string Version, OsKind Os = OsKind.Windows)
    : Message;

public sealed record UnknownMsg(byte Type) : Message;

/// <summary>
/// A helper answers each ping with a PongMsg echoing the same stamp, which Latency.Update turns
/// into a smoothed round trip.
/// </summary>
public sealed record PingMsg(long Stamp) : Message;

public sealed record PongMsg(long Stamp) : Message;

public sealed record MouseMotionMsg(int X, int Y, int DeltaX, int DeltaY, bool GameMode) : Message;
public sealed record PointerCaptureMsg(bool Captured) : Message;
public sealed record EnterMsg(int X, int Y) : Message;
public sealed record MouseMoveMsg(int X, int Y) : Message;
