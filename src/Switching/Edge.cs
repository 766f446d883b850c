/*
 * Names one of the four sides of a screen.
 */
namespace FentaRix.Core.Switching;

public enum Edge
{
    Left,
    Right,
    Top,
    Bottom,
}
