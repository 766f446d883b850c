// Stand-in for this PC's keyboard and mouse hooks (IInputCapture), which the platform layer
// provides: each typed line is one input event, handed to the sink as a hook would.
using FentaRix.Core.Platform;
using FentaRix.Core.Protocol;

namespace FentaRix.Stubs;

/// <summary>
/// Lines: <c>move X Y</c>, <c>button Left|Right|Middle|X1|X2 down|up</c>, <c>wheel DX DY</c>,
/// <c>key VK down|up</c> (a Windows virtual-key number), and <c>copy TEXT</c> or
/// <c>copyfiles PATH...</c> for this PC's clipboard.
/// </summary>
public sealed class TypedInput(TextReader lines, MemoryClipboard clipboard) : IInputCapture
{
    private readonly TaskCompletionSource _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _disposed;

    /// <summary>Completes at the end of the input.</summary>
    public Task Ended => _ended.Task;

    public void Start(ICaptureSink sink) => new Thread(() =>
    {
        while (!_disposed && lines.ReadLine() is { } line)
            if (!Handle(sink, line.Trim())) Console.WriteLine($"[input] can't read '{line}'");
        _ended.TrySetResult();
    }) { IsBackground = true }.Start();

    private bool Handle(ICaptureSink sink, string line)
    {
        if (line.Length == 0 || clipboard.TryCopy(line)) return true;
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words)
        {
            case ["move", var x, var y] when int.TryParse(x, out var mx) && int.TryParse(y, out var my):
                sink.OnMouseMove(mx, my);
                return true;
            case ["button", var b, "down" or "up"] when Enum.TryParse<MouseButton>(b, true, out var button):
                sink.OnMouseButton(button, words[2] == "down");
                return true;
            case ["wheel", var x, var y] when int.TryParse(x, out var dx) && int.TryParse(y, out var dy):
                sink.OnWheel(dx, dy);
                return true;
            case ["key", var k, "down" or "up"] when ushort.TryParse(k, out var vk):
                sink.OnKey(vk, 0, false, words[2] == "down");
                return true;
            default:
                return false;
        }
    }

    public void Dispose() => _disposed = true;
}
