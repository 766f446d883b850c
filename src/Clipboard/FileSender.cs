using FentaRix.Core.Protocol;

namespace FentaRix.Core.Clipboard;

/// <summary>
/// Sends the files a <see cref="FileManifest"/> describes to whoever asked for
/// them.
///
/// File contents travel separately from the clipboard, because a transfer can be
/// gigabytes.
///
/// Memory usage does not grow with the size of what is being sent. Flow control
/// keeps at most <see cref="Window"/> bytes in flight, and each chunk is read
/// from disk only as it is sent.
/// </summary>
public sealed class FileSender(
    Guid transferId,
    FileManifest manifest,
    IReadOnlyList<string> localPaths,
    Func<Message, Task> send)
{
    /// <summary>How much of a file travels in one message.</summary>
    public const int ChunkSize = 64 * 1024;

    /// <summary>How much is allowed to be sent but not yet accepted.</summary>
    private const long Window = 4 * 1024 * 1024;
    private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(30);

    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _ackSignal = new(0);
    private long _sent;
    private long _received;

    /// <summary>Called whenever the peer confirms how much of the data it holds.</summary>
    public void OnAck(long received)
    {
        // Only ever move forward. A late or repeated ack must not make the sender
        // think less has arrived than really has.
        long current;
        do
        {
            current = Interlocked.Read(ref _received);
        } while (received > current &&
                 Interlocked.CompareExchange(ref _received, received, current) != current);

        _ackSignal.Release();
    }

    /// <summary>Stop. The unfinished file is left for <see cref="FileReceiver"/> to discard.</summary>
    public void Cancel() => _cts.Cancel();

    /// <summary>Send everything, then signal that the transfer is complete.</summary>
    public async Task RunAsync()
    {
        var ct = _cts.Token;
        try
        {
            for (var entry = 0; entry < manifest.Entries.Count; entry++)
            {
                if (manifest.Entries[entry].IsDirectory) continue;

                var path = localPaths[entry];
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, ChunkSize, useAsync: true);

                long offset = 0;
                while (true)
                {
                    var buffer = new byte[ChunkSize];
                    var read = await stream.ReadAsync(buffer, ct);
                    if (read == 0) break;

                    await WaitForWindowAsync(ct);

                    var data = read == ChunkSize ? buffer : buffer[..read];
                    await send(new FileChunkMsg(transferId, entry, offset, data));
                    offset += read;
                    Interlocked.Add(ref _sent, read);
                }
            }

            await send(new FileDoneMsg(transferId));
        }
        catch (OperationCanceledException)
        {
            // Cancelled, or the connection went: nothing more to do here.
        }
        catch (Exception ex)
        {
            Log.Error("Sending files failed", ex);
            try { await send(new FileCancelMsg(transferId, ex.Message)); } catch { }
        }
    }

    /// <summary>
    /// Wait until there is room to put more chunks on the wire.
    /// </summary>
    private async Task WaitForWindowAsync(CancellationToken ct)
    {
        while (Interlocked.Read(ref _sent) - Interlocked.Read(ref _received) > Window)
        {
            if (!await _ackSignal.WaitAsync(AckTimeout, ct))
                throw new TimeoutException("The other computer stopped accepting files");
        }
    }
}
