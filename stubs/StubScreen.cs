// Stand-in for this PC's screen and cursor (IScreenInfo), which a real window and platform layer
// provide: a desktop of a given size whose cursor is only printed.
using System.Drawing;
using FentaRix.Core.Platform;

namespace FentaRix.Stubs;

public sealed class StubScreen(int width, int height) : IScreenInfo
{
    public bool CursorHidden { get; private set; }
    public (int X, int Y) Cursor { get; private set; } = (width / 2, height / 2);

    public Rectangle GetDesktopBounds() => new(0, 0, width, height);

    public (int X, int Y) GetParkingSpot() => (width / 2, height / 2);

    public void HideCursor(bool hide)
    {
        CursorHidden = hide;
        Console.WriteLine(hide ? "[screen] cursor hidden" : "[screen] cursor shown");
    }

    public void WarpCursor(int x, int y)
    {
        Cursor = (x, y);
        Console.WriteLine($"[screen] cursor at {x},{y}");
    }
}
