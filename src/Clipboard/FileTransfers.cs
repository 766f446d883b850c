using FentaRix.Core.Platform;
using FentaRix.Core.Protocol;

namespace FentaRix.Core.Clipboard;

/// <summary>
/// Owns file transfers in both directions and wires them to the other machine.
///
/// Sending and receiving share nothing mutable: each transfer is a
/// <see cref="FileSender"/> reading from disk, or a <see cref="FileReceiver"/>
/// writing under the staging folder. The only thing this class keeps in common
/// is the list of transfers in flight, so a control message can find its
/// transfer again.
/// </summary>
public sealed class FileTransfers
{
    private static readonly TimeSpan KeepStagedFilesFor = TimeSpan.FromDays(1);
    private readonly ClipboardSync _clipboard;
    private readonly string _stagingRoot;

    private readonly object _gate = new();
    private readonly Dictionary<Guid, FileSender> _senders = new();
    private readonly Dictionary<Guid, Incoming> _incoming = new();

    public FileTransfers(ClipboardSync clipboard, string? stagingRoot = null)
    {
        _clipboard = clipboard;
        _stagingRoot = stagingRoot ?? DefaultStagingRoot;
        DeleteOldStagedFiles();
    }

    public static string DefaultStagingRoot =>
        Path.Combine(Path.GetTempPath(), "FentaRix", "Transfers");

    /// <summary>Something to show in the UI. Raised from a background thread.</summary>
    public event Action<TransferProgress>? Progress;

    /// <summary>
    /// The other machine asked for the files we last offered, so send them.
    /// <c>send</c> is the peer's way of reaching them.
    /// </summary>
    public void StartSending(FileSendMsg request, Func<Message, Task> send)
    {
        var offer = _clipboard.LastFileOffer;
        if (offer is null || offer.Manifest.TransferId != request.OfferId)
        {
            // Whatever was offered is no longer on the clipboard.
            _ = SafeSend(send, new FileCancelMsg(request.TransferId, "Those files are no longer on the clipboard"));
            return;
        }

        var sender = new FileSender(request.TransferId, offer.Manifest, offer.LocalPaths, send);
        lock (_gate)
            _senders[request.TransferId] = sender;

        _ = Task.Run(async () =>
        {
            await sender.RunAsync();
            lock (_gate) _senders.Remove(request.TransferId);
        });
    }

    /// <summary>
    /// The peer is about to send the files its clipboard holds. Build a
    /// <see cref="FileReceiver"/> for them; <c>send</c> is the peer's way of reaching them.
    /// </summary>
    public void BeginReceiving(FileManifest manifest, Func<Message, Task> send)
    {
        FileReceiver receiver;
        try
        {
            receiver = new FileReceiver(manifest, _stagingRoot);
        }
        catch (Exception ex)
        {
            Log.Error("Can't receive files", ex);
            _ = SafeSend(send, new FileCancelMsg(manifest.TransferId, ex.Message));
            Report(manifest, 0, TransferState.Failed, ex.Message);
            return;
        }

        lock (_gate)
            _incoming[manifest.TransferId] = new Incoming(receiver, manifest, send);

        Report(manifest, 0, TransferState.Running);
    }

    /// <summary>
    /// Route a file message that arrived on a control channel. Whichever end then
    /// makes progress reports it itself.
    /// </summary>
    public void Handle(Message message)
    {
        switch (message)
        {
            case FileChunkMsg chunk:
                OnChunk(chunk);
                break;
            case FileDoneMsg done:
                OnDone(done.TransferId);
                break;
            case FileAckMsg ack:
                lock (_gate)
                {
                    if (_senders.GetValueOrDefault(ack.TransferId) is { } sender)
                        sender.OnAck(ack.Received);
                }
                break;
            case FileCancelMsg cancel:
                FileSender? cancelled;
                Incoming? abandoned;
                lock (_gate)
                {
                    _senders.Remove(cancel.TransferId, out cancelled);
                    _incoming.Remove(cancel.TransferId, out abandoned);
                }
                cancelled?.Cancel();
                if (abandoned is not null)
                {
                    lock (abandoned) abandoned.Receiver.Abort();
                    Report(abandoned.Manifest, abandoned.Receiver.Received, TransferState.Cancelled, cancel.Reason);
                }
                break;
        }
    }

    /// <summary>Cancel one incoming transfer and tell the peer.</summary>
    public void Cancel(Guid transferId)
    {
        Incoming? incoming;
        lock (_gate) _incoming.Remove(transferId, out incoming);

        if (incoming is not null)
        {
            lock (incoming) incoming.Receiver.Abort();
            _ = SafeSend(incoming.Send, new FileCancelMsg(transferId, "Cancelled"));
            Report(incoming.Manifest, incoming.Receiver.Received, TransferState.Cancelled, "Cancelled");
        }
    }

    /// <summary>The connection went away, so stop everything and clean up.</summary>
    public void CancelAll(string reason)
    {
        FileSender[] senders;
        Incoming[] incoming;
        lock (_gate)
        {
            senders = [.. _senders.Values];
            incoming = [.. _incoming.Values];
            _senders.Clear();
            _incoming.Clear();
        }

        foreach (var sender in senders) sender.Cancel();
        foreach (var transfer in incoming)
        {
            lock (transfer) transfer.Receiver.Abort();
            Report(transfer.Manifest, transfer.Receiver.Received, TransferState.Failed, reason);
        }
    }

    private void OnChunk(FileChunkMsg chunk)
    {
        Incoming? transfer;
        lock (_gate) transfer = _incoming.GetValueOrDefault(chunk.TransferId);
        if (transfer is null) return;

        bool ackDue;
        try
        {
            lock (transfer) ackDue = transfer.Receiver.Write(chunk);
            if (ackDue)
                _ = SafeSend(transfer.Send,
                    new FileAckMsg(chunk.TransferId, transfer.Receiver.Received));

            var now = Environment.TickCount64;
            if (now - transfer.LastReportTicks >= 100)
            {
                transfer.LastReportTicks = now;
                Report(transfer.Manifest, transfer.Receiver.Received, TransferState.Running);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Receiving files failed", ex);
            lock (_gate) _incoming.Remove(chunk.TransferId);
            lock (transfer) transfer.Receiver.Abort();
            _ = SafeSend(transfer.Send, new FileCancelMsg(chunk.TransferId, ex.Message));
            Report(transfer.Manifest, transfer.Receiver.Received, TransferState.Failed, ex.Message);
        }
    }

    private void OnDone(Guid transferId)
    {
        Incoming? transfer;
        lock (_gate) _incoming.Remove(transferId, out transfer);
        if (transfer is null) return;

        IReadOnlyList<string> paths;
        try { lock (transfer) paths = transfer.Receiver.Complete(); }
        catch (Exception ex)
        {
            Log.Error("Finishing received files failed", ex);
            transfer.Receiver.Abort();
            Report(transfer.Manifest, transfer.Receiver.Received, TransferState.Failed, ex.Message);
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Put the files on the clipboard as material to paste anywhere.
                await _clipboard.ApplyAsync(new LocalClipboard(null, null, paths));
                Log.Info($"Received {transfer.Manifest.FileCount} file(s) from {transfer.Manifest.SourceName}");
                Report(transfer.Manifest, transfer.Manifest.TotalBytes, TransferState.Completed);
            }
            catch (Exception ex)
            {
                Log.Error("Putting received files on the clipboard failed", ex);
                Report(transfer.Manifest, transfer.Receiver.Received, TransferState.Failed, ex.Message);
            }
        });
    }

    private void Report(FileManifest manifest, long received, TransferState state, string? message = null)
    {
        Progress?.Invoke(new TransferProgress(manifest.TransferId, manifest.SourceName,
            manifest.FileCount, received, manifest.TotalBytes, state, message));
    }

    /// <summary>A cancel over a connection that is going down should not throw.</summary>
    private static async Task SafeSend(Func<Message, Task> send, Message message)
    {
        try { await send(message); }
        catch (Exception ex) { Log.Info($"Couldn't send {message.GetType().Name}: {ex.Message}"); }
    }

    private void DeleteOldStagedFiles()
    {
        try
        {
            if (!Directory.Exists(_stagingRoot)) return;
            foreach (var folder in new DirectoryInfo(_stagingRoot).EnumerateDirectories())
                if (DateTime.UtcNow - folder.CreationTimeUtc > KeepStagedFilesFor)
                    folder.Delete(recursive: true);
        }
        catch (Exception ex)
        {
            Log.Info($"Couldn't tidy old transfers: {ex.Message}");
        }
    }

    private sealed class Incoming(FileReceiver receiver, FileManifest manifest, Func<Message, Task> send)
    {
        public FileReceiver Receiver { get; } = receiver;
        public FileManifest Manifest { get; } = manifest;
        public Func<Message, Task> Send { get; } = send;
        public long LastReportTicks { get; set; }
    }
}
