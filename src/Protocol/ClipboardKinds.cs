/*
 * Combinable bit flags for clipboard content types; All is 1|2|4 = 7.
 */
namespace FentaRix.Core.Protocol;

[Flags]
public enum ClipboardKinds : byte
{
    None = 0,
    Text = 1,
    Image = 2,
    Files = 4,
    All = Text | Image | Files,
}
