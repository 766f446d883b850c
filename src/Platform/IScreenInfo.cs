using System.Drawing;

namespace FentaRix.Core.Platform;

/// <summary>This PC's desktop and its cursor.</summary>
public interface IScreenInfo
{
    Rectangle GetDesktopBounds();

    /// <summary>Where the hidden cursor is parked while a helper has the pointer.</summary>
    (int X, int Y) GetParkingSpot();

    void HideCursor(bool hide);
    void WarpCursor(int x, int y);
}
