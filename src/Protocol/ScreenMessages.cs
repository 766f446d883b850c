namespace FentaRix.Core.Protocol;

public sealed record ScreenWatchMsg(bool On) : Message;

public sealed record ScreenFrameMsg(int Width, int Height, int CursorX, int CursorY, byte[] Jpeg)
    : Message;

public sealed record ScreenProblemMsg(string Problem) : Message;
