/*
 * Callbacks for captured mouse, wheel and key input, each answering with a bool.
 */
using FentaRix.Core.Protocol;

namespace FentaRix.Core.Platform;

public interface ICaptureSink
{
    bool OnMouseMove(int x, int y);
    bool OnMouseButton(MouseButton button, bool down);
    bool OnWheel(int deltaX, int deltaY);
    bool OnKey(ushort virtualKey, ushort scanCode, bool extended, bool down);
}
