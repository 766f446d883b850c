namespace FentaRix.Core;

/// <summary>Round-trip times from the stamps that pings carry and pongs echo.</summary>
public static class Latency
{
    /// <summary>A millisecond stamp, meaningful only on this computer.</summary>
    public static long Now => Environment.TickCount64;

    /// <summary>The round trip since <paramref name="stamp"/>, smoothed with the previous value (-1 for none yet).</summary>
    public static int Update(int previousMs, long stamp)
    {
        var sample = (int)Math.Clamp(Now - stamp, 0, int.MaxValue);
        return previousMs < 0 ? sample : (previousMs * 3 + sample) / 4;
    }
}
