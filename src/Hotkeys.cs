namespace FentaRix.Core;

/// <summary>
/// Works out which keyboard shortcut belongs to which computer.
/// </summary>
public static class Hotkeys
{
    /// <summary>The shortcuts are numbered <c>1</c> to <c>12</c>.</summary>
    public const int Count = 12;

    /// <summary>
    /// Computers keep their remembered shortcut. The free shortcuts then go in order to
    /// this computer, to what the screen shows top to bottom and left to right, and to
    /// any other known or online computers.
    /// </summary>
    /// <returns>Shortcut number (1-12) to computer name.</returns>
    public static Dictionary<int, string> Resolve(
        string thisPc,
        IEnumerable<ScreenCell> layout,
        IEnumerable<MachineInfo> machines,
        IEnumerable<string>? alsoOnline = null)
    {
        // Prefer the remembered shortcut over layout position, while preventing a duplicated
        // shortcut from claiming two computers.
        var remembered = machines
            .Where(m => !string.IsNullOrWhiteSpace(m.Name))
            .GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Hotkey, StringComparer.OrdinalIgnoreCase);
        var resolved = new Dictionary<int, string>();
        var onHotkeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, hotkey) in remembered)
            if (hotkey is >= 1 and <= Count && resolved.TryAdd(hotkey, name)) onHotkeys.Add(name);

        var order = new List<string> { thisPc };
        order.AddRange(layout
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .OrderBy(c => c.Row)
            .ThenBy(c => c.Column)
            .Select(c => c.Name));
        order.AddRange(remembered.Keys.Concat(alsoOnline ?? []).Order(StringComparer.OrdinalIgnoreCase));

        var next = 1;
        foreach (var name in order.Where(n => !string.IsNullOrWhiteSpace(n))
                                  .Distinct(StringComparer.OrdinalIgnoreCase)
                                  .Where(n => !onHotkeys.Contains(n)))
        {
            if (remembered.GetValueOrDefault(name) < 0) continue;
            while (resolved.ContainsKey(next)) next++;
            if (next > Count) break;
            resolved[next] = name;
            onHotkeys.Add(name);
        }
        return resolved;
    }
}
