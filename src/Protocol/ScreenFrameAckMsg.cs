namespace FentaRix.Core.Protocol;

/// <summary>
/// Acknowledges a received <see cref="ScreenFrameMsg"/>.
/// </summary>
public sealed record ScreenFrameAckMsg : Message;
