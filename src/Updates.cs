namespace FentaRix.Core;

/// <summary>This build's version, and how versions compare.</summary>
public static class Updates
{
    public const string CurrentVersion = "3.4.0";

    /// <summary>Whether <paramref name="candidate"/> is a later dotted version than <paramref name="current"/>.</summary>
    public static bool IsNewer(string candidate, string current)
    {
        var a = Parts(candidate);
        var b = Parts(current);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var (x, y) = (i < a.Length ? a[i] : 0, i < b.Length ? b[i] : 0);
            if (x != y) return x > y;
        }
        return false;
    }

    private static int[] Parts(string version) =>
        [.. version.Split('.').Select(p => int.TryParse(new string([.. p.TakeWhile(char.IsDigit)]), out var n) ? n : 0)];
}
