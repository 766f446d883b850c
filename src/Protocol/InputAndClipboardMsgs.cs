namespace FentaRix.Core.Protocol;

/// <summary>Mouse button transition.</summary>
public sealed record MouseButtonMsg(MouseButton Button, bool Down) : Message;

/// <summary>Wheel scroll with signed deltas (120 = one notch, matching Windows).</summary>
public sealed record WheelMsg(int DeltaX, int DeltaY) : Message;

/// <summary>
/// Key-down / key-up on the controlling side's keyboard. Carries both the
/// virtual key code (for layout-independent semantics) and the hardware
/// scan code (for games / raw input consumers). <paramref name="Extended"/>
/// distinguishes right-side modifiers (Right Ctrl/Alt, arrows, Insert/Delete)
/// which Windows tags with KEYEVENTF_EXTENDEDKEY.
/// </summary>
public sealed record KeyMsg(ushort VirtualKey, ushort ScanCode, bool Extended, bool Down) : Message;

/// <summary>The peer's current clipboard. Empty message clears the peer's clipboard.</summary>
public sealed record ClipboardDataMsg(string? Text, byte[]? Png, FileManifest? Files = null) : Message
{
    public static ClipboardDataMsg Empty { get; } = new(null, null, null);
    public bool IsEmpty => Text is null && Png is null && Files is null;
}

/// <summary>Asks the peer to answer with its current clipboard, as a <see cref="ClipboardDataMsg"/>.</summary>
public sealed record ClipboardRequestMsg : Message;
