namespace FentaRix.Core.Protocol;

/// <summary>One entry of a copied file/folder tree.</summary>
/// <param name="Path">Relative, forward-slash separated. Single-file copies use the file name.</param>
public sealed record FileEntry(string Path, long Size, bool IsDirectory);

/// <summary>
/// Describes a copied file/folder set. Broadcast to the peer on every copy
/// (no data is sent): the peer shows a tray popup and fetches on confirmation,
/// so a copied folder can be arbitrarily large without bloating the clipboard.
/// </summary>
public sealed record FileManifest(Guid TransferId, string SourceName, IReadOnlyList<FileEntry> Entries)
{
    public long TotalBytes => Entries.Sum(e => e.Size);
    public int FileCount => Entries.Count(e => !e.IsDirectory);
}

/// <summary>Requester (receiver peer) asks the source to send a transfer.</summary>
public sealed record FileSendMsg(Guid OfferId, Guid TransferId) : Message;

/// <summary>One chunk; <paramref name="Entry"/> indexes the manifest.</summary>
public sealed record FileChunkMsg(Guid TransferId, int Entry, long Offset, byte[] Data) : Message;
