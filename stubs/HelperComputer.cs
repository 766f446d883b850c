// Stand-in for a helper computer's program: it connects to the main PC over SecureChannel and
// does what a helper must with the project's own ClipboardSync and FileTransfers. It has no
// display, keyboard or mouse of its own: what it is sent is printed, and its screen frames are empty.
using System.Net.Sockets;
using FentaRix.Core;
using FentaRix.Core.Clipboard;
using FentaRix.Core.Protocol;

namespace FentaRix.Stubs;

public sealed class HelperComputer : IDisposable
{
    private readonly string _name;
    private readonly int _width, _height;
    private readonly ClipboardKinds _accepts;
    private readonly ClipboardSync _sync;
    private readonly FileTransfers _transfers;
    private readonly CancellationTokenSource _cts = new();
    private readonly TcpClient _tcp = new() { NoDelay = true };
    private SecureChannel? _channel;
    private (int X, int Y) _pointer;
    private volatile bool _watched;

    public HelperComputer(string name, int width, int height, ClipboardKinds accepts,
                          MemoryClipboard clipboard, string? stagingRoot = null)
    {
        (_name, _width, _height, _accepts, Clipboard) = (name, width, height, accepts, clipboard);
        _sync = new ClipboardSync(clipboard, name, () => accepts);
        _transfers = new FileTransfers(_sync, stagingRoot);
        _transfers.Progress += p => Console.WriteLine($"[{name}] files from {p.From}: {p.State} {p.Received}/{p.Total}");
    }

    public MemoryClipboard Clipboard { get; }

    /// <summary>Raised for every message from the main PC, after the helper has acted on it.</summary>
    public event Action<Message>? Received;

    /// <summary>Completes when the connection has ended.</summary>
    public Task Finished { get; private set; } = Task.CompletedTask;

    /// <summary>Connects, proves the password, introduces itself and starts serving the main PC.</summary>
    public async Task ConnectAsync(string host, int port, string password)
    {
        await _tcp.ConnectAsync(host, port, _cts.Token);
        _channel = await SecureChannel.ConnectAsync(_tcp.GetStream(), SecureChannel.DeriveKey(password), _cts.Token);
        await SendAsync(new InfoMsg(_name, _width, _height, OperatingSystem.IsWindows() ? OsKind.Windows
            : OperatingSystem.IsMacOS() ? OsKind.Mac : OsKind.Linux, false, _accepts, Updates.CurrentVersion));
        Finished = Task.WhenAll(ReadLoopAsync(_channel), KeepAliveLoopAsync());
    }

    public Task SendAsync(Message message) => _channel!.SendAsync(message, _cts.Token);

    /// <summary>This helper's own typed lines: <c>copy TEXT</c>, <c>copyfiles PATH...</c>, <c>capture on|off</c>.</summary>
    public bool Handle(string line)
    {
        if (Clipboard.TryCopy(line)) return true;
        if (line is not ("capture on" or "capture off")) return false;
        _ = SendAsync(new PointerCaptureMsg(line == "capture on"));
        return true;
    }

    private async Task KeepAliveLoopAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(SecureChannel.KeepAliveInterval, _cts.Token);
                await SendAsync(new KeepAliveMsg());
            }
        }
        catch (Exception) { } // the connection has ended
    }

    private async Task ReadLoopAsync(SecureChannel channel)
    {
        try
        {
            while (await channel.ReceiveWithTimeoutAsync(_cts.Token) is { } message)
            {
                if (message is not (KeepAliveMsg or PingMsg)) Console.WriteLine($"[{_name}] {message}");
                await ActAsync(message);
                Received?.Invoke(message);
            }
            Console.WriteLine($"[{_name}] the main PC closed the connection");
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            Console.WriteLine($"[{_name}] disconnected: {ex.Message}");
        }
        catch (OperationCanceledException) { }
        finally
        {
            _transfers.CancelAll("Disconnected");
            _cts.Cancel();
        }
    }

    private async Task ActAsync(Message message)
    {
        switch (message)
        {
            case PingMsg ping:
                await SendAsync(new PongMsg(ping.Stamp));
                break;
            case ClipboardRequestMsg:
                await SendAsync(await _sync.OfferAsync() ?? ClipboardDataMsg.Empty);
                break;
            case ClipboardDataMsg { Files: { } manifest }:
                _transfers.BeginReceiving(manifest, SendAsync);
                break;
            case ClipboardDataMsg data:
                await _sync.ApplyAsync(new(data.Text, data.Png, null));
                break;
            case FileSendMsg request:
                _transfers.StartSending(request, SendAsync);
                break;
            case FileChunkMsg or FileDoneMsg or FileAckMsg or FileCancelMsg:
                _transfers.Handle(message);
                break;
            case ScreenWatchMsg watch:
                _watched = watch.On;
                if (watch.On) await SendFrameAsync();
                break;
            case EnterMsg enter:
                await MovedAsync(enter.X, enter.Y);
                break;
            case MouseMotionMsg motion:
                await MovedAsync(motion.X, motion.Y);
                break;
            case MouseMoveMsg move:
                await MovedAsync(move.X, move.Y);
                break;
        }
    }

    private async Task MovedAsync(int x, int y)
    {
        _pointer = (x, y);
        if (_watched) await SendFrameAsync();
    }

    /// <summary>A stand-in has no display to capture: the frame carries the size and pointer, and no picture.</summary>
    private Task SendFrameAsync() => SendAsync(new ScreenFrameMsg(_width, _height, _pointer.X, _pointer.Y, []));

    public void Dispose()
    {
        _cts.Cancel();
        _channel?.Dispose();
        _tcp.Dispose();
    }
}
