namespace FentaRix.Core.Switching;

/// <summary>
/// Where a switch goes: the screen and the point of entry.
/// </summary>
public readonly record struct SwitchTarget(string Screen, int X, int Y);
