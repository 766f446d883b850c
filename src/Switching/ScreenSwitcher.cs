namespace FentaRix.Core.Switching;

/// <summary>
/// Decides which computer has the pointer. Screens stand in a grid (<see cref="ScreenCell"/>);
/// two are neighbours when their cells touch. Only this computer and the helpers that are
/// online can receive the pointer.
/// </summary>
public sealed class ScreenSwitcher
{
    private readonly string _server;
    private readonly Dictionary<string, (int Row, int Column)> _cells = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (int Width, int Height)> _online = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The pointer's position on the active helper.</summary>
    private int _x, _y;

    /// <summary>The edge the pointer is pushing against, and since when, for <see cref="PushDelay"/>.</summary>
    private (Edge Edge, long Since)? _push;

    public ScreenSwitcher(string serverName, IEnumerable<ScreenCell> layout, int width, int height)
    {
        _server = serverName;
        foreach (var cell in layout) _cells.TryAdd(cell.Name, (cell.Row, cell.Column));
        _online[serverName] = (width, height);
        Active = serverName;
    }

    /// <summary>The screen that has the pointer.</summary>
    public string Active { get; private set; }

    public bool IsServerActive => IsServer(Active);

    /// <summary>How long the pointer must stay at an edge before it crosses.</summary>
    public TimeSpan PushDelay { get; set; }

    public bool IsServer(string name) => string.Equals(name, _server, StringComparison.OrdinalIgnoreCase);

    public void SetServerSize(int width, int height) => _online[_server] = (width, height);

    public void SetOnline(string name, int width, int height) => _online[name] = (width, height);

    /// <returns>Whether that helper had the pointer.</returns>
    public bool SetOffline(string name)
    {
        _online.Remove(name);
        return string.Equals(name, Active, StringComparison.OrdinalIgnoreCase) && !IsServer(name);
    }

    /// <summary>The pointer moved here, to (x, y) on this desktop.</summary>
    public SwitchTarget? OnServerMouse(int x, int y, bool allowed)
    {
        var (width, height) = _online[_server];
        return Cross(EdgeAt(x, y, width, height), x, y, allowed);
    }

    /// <summary>The pointer moved by (dx, dy) on the active helper. Without a crossing, (x, y) is its new position there.</summary>
    public SwitchTarget? OnRemoteDelta(int dx, int dy, out int x, out int y, bool allowed)
    {
        var (width, height) = _online.GetValueOrDefault(Active);
        var (nx, ny) = (_x + dx, _y + dy);
        var (cx, cy) = (Math.Clamp(nx, 0, Math.Max(0, width - 1)), Math.Clamp(ny, 0, Math.Max(0, height - 1)));
        if (Cross(EdgeAt(nx, ny, width, height), cx, cy, allowed) is { } target)
        {
            (x, y) = (target.X, target.Y);
            return target;
        }
        (x, y) = (_x, _y) = (cx, cy);
        return null;
    }

    /// <summary>Puts the pointer straight on a screen, at its centre.</summary>
    public SwitchTarget? JumpTo(string name) =>
        _online.TryGetValue(name, out var size) ? JumpTo(name, size.Width / 2, size.Height / 2) : null;

    /// <summary>Puts the pointer straight on a screen, at (x, y) there.</summary>
    public SwitchTarget? JumpTo(string name, int x, int y)
    {
        if (!_online.TryGetValue(name, out var size)) return null;
        return Enter(IsServer(name) ? _server : name,
            Math.Clamp(x, 0, Math.Max(0, size.Width - 1)), Math.Clamp(y, 0, Math.Max(0, size.Height - 1)));
    }

    /// <summary>Brings the pointer back to the centre of this desktop.</summary>
    public SwitchTarget ReturnToServer() => JumpTo(_server)!.Value;

    private static Edge? EdgeAt(int x, int y, int width, int height) =>
        x <= 0 ? Edge.Left : x >= width - 1 ? Edge.Right : y <= 0 ? Edge.Top : y >= height - 1 ? Edge.Bottom : null;

    /// <summary>Crosses from the active screen at (x, y) on that edge, when an online neighbour is there.</summary>
    private SwitchTarget? Cross(Edge? edge, int x, int y, bool allowed)
    {
        if (edge is not { } at || !allowed || Neighbour(at) is not { } next)
        {
            _push = null;
            return null;
        }

        if (PushDelay > TimeSpan.Zero)
        {
            var now = Environment.TickCount64;
            if (_push?.Edge != at) _push = (at, now);
            if (now - _push.Value.Since < PushDelay.TotalMilliseconds) return null;
        }

        var (width, height) = _online[Active];
        var (nextWidth, nextHeight) = _online[next];
        return at switch
        {
            Edge.Left => Enter(next, Math.Max(0, nextWidth - 2), Scale(y, height, nextHeight)),
            Edge.Right => Enter(next, Math.Min(1, nextWidth - 1), Scale(y, height, nextHeight)),
            Edge.Top => Enter(next, Scale(x, width, nextWidth), Math.Max(0, nextHeight - 2)),
            _ => Enter(next, Scale(x, width, nextWidth), Math.Min(1, nextHeight - 1)),
        };
    }

    private string? Neighbour(Edge edge)
    {
        if (!_cells.TryGetValue(Active, out var cell)) return null;
        var (row, column) = edge switch
        {
            Edge.Left => (cell.Row, cell.Column - 1),
            Edge.Right => (cell.Row, cell.Column + 1),
            Edge.Top => (cell.Row - 1, cell.Column),
            _ => (cell.Row + 1, cell.Column),
        };
        return _cells.FirstOrDefault(c => c.Value == (row, column) && _online.ContainsKey(c.Key)).Key;
    }

    private static int Scale(int value, int from, int to) =>
        from <= 1 ? 0 : (int)((long)value * (to - 1) / (from - 1));

    private SwitchTarget Enter(string screen, int x, int y)
    {
        Active = screen;
        (_x, _y) = (x, y);
        _push = null;
        return new SwitchTarget(screen, x, y);
    }
}
