namespace FentaRix.Core.Switching;

/// <summary>
/// Spots a quick back-and-forth shake of the mouse: several reversals of horizontal direction,
/// each after a leg of real size, within about a second.
/// </summary>
public sealed class ShakeDetector
{
    private const int MinLeg = 40;
    private const int Reversals = 4;
    private const long WindowMs = 1000;

    private readonly Queue<long> _reversals = new();
    private int _direction;
    private int _leg;

    /// <summary>Adds one motion. True, once, when the latest motions make a shake.</summary>
    public bool Add(int dx, int dy, long nowMs)
    {
        if (dx == 0) return false;
        var direction = Math.Sign(dx);
        if (direction == _direction)
        {
            _leg += Math.Abs(dx);
            return false;
        }

        if (_direction != 0 && _leg >= MinLeg) _reversals.Enqueue(nowMs);
        (_direction, _leg) = (direction, Math.Abs(dx));
        while (_reversals.TryPeek(out var oldest) && nowMs - oldest > WindowMs) _reversals.Dequeue();
        if (_reversals.Count < Reversals) return false;

        _reversals.Clear();
        (_direction, _leg) = (0, 0);
        return true;
    }
}
