namespace FentaRix.Core.Protocol;

/// <summary>
/// Controller → Agent. Ask the host to keep the display awake for this
/// session.
/// </summary>
public sealed record StayAwakeMsg : Message;

/// <summary>
/// Controller → Agent. One-shot: ask the host to emit a visible
/// highlight around the current cursor so the operator can see where
/// the mouse actually is on a remote display. No state — each message
/// produces one flash.
/// </summary>
public sealed record FindCursorMsg : Message;

/// <summary>
/// Controller → Agent. The main PC was locked with LockTogether on: lock
/// this computer too.
/// </summary>
public sealed record LockScreenMsg : Message;
