using FentaRix.Core.Platform;
using FentaRix.Core.Protocol;

namespace FentaRix.Core.Clipboard;

/// <summary>
/// Turns local clipboard changes into <see cref="ClipboardDataMsg"/> offers, and incoming offers
/// into local clipboard content. The stamp is adopted after our own write, and a poll during that
/// write offers nothing, so it never reads back as a change.
/// </summary>
public sealed class ClipboardSync
{
    // Above this the (base64-in-JSON) text and image messages become impractical.
    public const int MaxImageBytes = 32 * 1024 * 1024;

    private readonly IClipboardAccess _clipboard;
    private readonly string _machineName;
    private readonly Func<ClipboardKinds> _allowed;

    private readonly object _gate = new();

    // Starts at "nothing synced", so the machine's existing clipboard is offered on the
    // session's first poll.
    private long _syncedStamp = long.MinValue;

    // Writes of received content still in progress.
    private int _applying;

    private FileOffer? _lastFileOffer;

    public ClipboardSync(
        IClipboardAccess clipboard,
        string machineName,
        Func<ClipboardKinds> allowed)
    {
        _clipboard = clipboard;
        _machineName = machineName;
        _allowed = allowed;
    }

    /// <summary>The files on offer most recently — their <see cref="FileOffer.LocalPaths"/> are what a pull streams from.</summary>
    public FileOffer? LastFileOffer
    {
        get { lock (_gate) return _lastFileOffer; }
    }

    /// <returns>The change to offer, or null when nothing new is available or allowed.</returns>
    public async Task<ClipboardDataMsg?> OfferAsync()
    {
        var stamp = _clipboard.ChangeStamp;
        lock (_gate)
        {
            if (stamp == _syncedStamp || _applying > 0) return null;
            _syncedStamp = stamp;
        }

        var kinds = _allowed();
        if (kinds == ClipboardKinds.None) return null;

        var local = await _clipboard.ReadAsync(kinds);
        if (local is null) return null;

        if (kinds.HasFlag(ClipboardKinds.Files)
            && local.Files is { Count: > 0 } paths)
        {
            var (manifest, localPaths) = FileManifestBuilder.Build(_machineName, paths);
            if (manifest.Entries.Count == 0) return null;
            lock (_gate) _lastFileOffer = new FileOffer(manifest, localPaths);
            return new ClipboardDataMsg(null, null, Files: manifest);
        }

        var text = kinds.HasFlag(ClipboardKinds.Text) ? local.Text : null;
        var png = kinds.HasFlag(ClipboardKinds.Image)
                  && local.Png is { Length: <= MaxImageBytes } p ? p : null;
        return text is null && png is null ? null : new ClipboardDataMsg(text, png);
    }

    public async Task ApplyAsync(LocalClipboard content)
    {
        lock (_gate) _applying++;
        try
        {
            await _clipboard.WriteAsync(content);
            lock (_gate) _syncedStamp = _clipboard.ChangeStamp;
        }
        finally { lock (_gate) _applying--; }
    }

    /// <summary>A file offer waiting to be pulled — <see cref="LocalPaths"/> is index-aligned to the manifest entries.</summary>
    public sealed record FileOffer(FileManifest Manifest, IReadOnlyList<string> LocalPaths);
}
