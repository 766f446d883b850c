// Stand-in for a computer's clipboard (IClipboardAccess), which the platform layer provides:
// text, PNG bytes or file paths kept in memory.
using FentaRix.Core.Platform;
using FentaRix.Core.Protocol;

namespace FentaRix.Stubs;

public sealed class MemoryClipboard : IClipboardAccess
{
    private readonly object _gate = new();
    private long _stamp;

    public LocalClipboard Content { get; private set; } = new(null, null, null);

    public long ChangeStamp => Interlocked.Read(ref _stamp);

    /// <summary>Something copied on this computer.</summary>
    public void Set(LocalClipboard content)
    {
        lock (_gate)
        {
            Content = content;
            Interlocked.Increment(ref _stamp);
        }
    }

    public Task<LocalClipboard> ReadAsync(ClipboardKinds kinds)
    {
        var content = Content;
        return Task.FromResult(new LocalClipboard(
            kinds.HasFlag(ClipboardKinds.Text) ? content.Text : null,
            kinds.HasFlag(ClipboardKinds.Image) ? content.Png : null,
            kinds.HasFlag(ClipboardKinds.Files) ? content.Files : null));
    }

    public Task WriteAsync(LocalClipboard content)
    {
        Set(content);
        if (content.Text is not null) Console.WriteLine($"[clipboard] text: {content.Text}");
        if (content.Png is not null) Console.WriteLine($"[clipboard] picture of {content.Png.Length} bytes");
        foreach (var path in content.Files ?? []) Console.WriteLine($"[clipboard] file: {path}");
        return Task.CompletedTask;
    }

    /// <summary>The typed lines `copy TEXT` and `copyfiles PATH...`; false for any other line.</summary>
    public bool TryCopy(string line)
    {
        if (line.StartsWith("copy ")) Set(new LocalClipboard(line[5..], null, null));
        else if (line.StartsWith("copyfiles ")) Set(new LocalClipboard(null, null,
            line[10..].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Path.GetFullPath).ToList()));
        else return false;
        return true;
    }
}
