/*
 * Mouse buttons as byte values, from Left (0) to X2 (4).
 */
namespace FentaRix.Core.Protocol;

public enum MouseButton : byte
{
    Left,
    Right,
    Middle,
    X1,
    X2,
}
