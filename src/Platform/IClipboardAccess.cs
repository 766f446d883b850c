/*
 * Reads chosen clipboard kinds, writes clipboard content, and exposes a change stamp.
 */
using FentaRix.Core.Protocol;

namespace FentaRix.Core.Platform;

public interface IClipboardAccess
{
    long ChangeStamp { get; }
    Task<LocalClipboard> ReadAsync(ClipboardKinds kinds);
    Task WriteAsync(LocalClipboard content);
}
