namespace FentaRix.Core.Clipboard;

/// <summary>Receive-side progress for one file clipboard transfer.</summary>
public sealed record TransferProgress(
    Guid Id, string From, int FileCount, long Received, long Total,
    TransferState State, string? Message = null);
