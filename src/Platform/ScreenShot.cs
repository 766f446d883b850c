namespace FentaRix.Core.Platform;

/// <summary>One captured frame.</summary>
public sealed record ScreenShot(int Width, int Height, int CursorX, int CursorY, byte[] Jpeg);
