using FentaRix.Core.Protocol;

namespace FentaRix.Core;

public enum DeviceIcon { Auto, Desktop, Laptop, Tower }

public enum EdgeSwitching { Immediate, Push, HoldCtrl }

public enum OsKind : byte { Unknown, Windows, Mac, Linux }

public enum Role { Server, Client }

/// <summary>Where one computer's screen stands in the layout grid.</summary>
public sealed record ScreenCell(string Name, int Row, int Column);

/// <summary>A known computer. Hotkey 1-12 is its remembered shortcut; a negative one opts it out.</summary>
public sealed record MachineInfo(string Name, int Hotkey);

/// <summary>The main PC's settings.</summary>
public sealed class KvmConfig
{
    public string ComputerName { get; set; } = Environment.MachineName;
    public string Password { get; set; } = "";
    public int Port { get; set; } = 47800;
    public List<ScreenCell> Layout { get; set; } = [];
    public List<MachineInfo> Machines { get; set; } = [];
    public ClipboardKinds SharedKinds { get; set; } = ClipboardKinds.All;
    public EdgeSwitching EdgeSwitching { get; set; } = EdgeSwitching.Immediate;
    public bool LockTogether { get; set; }
    public bool ShakeToFind { get; set; } = true;

    /// <summary>The layout, with this computer in row 0, left of that row, when the layout does not name it.</summary>
    public IReadOnlyList<ScreenCell> FullLayout()
    {
        if (Layout.Any(c => string.Equals(c.Name, ComputerName, StringComparison.OrdinalIgnoreCase)))
            return Layout;
        var left = Layout.Where(c => c.Row == 0).Select(c => c.Column).DefaultIfEmpty(1).Min() - 1;
        return [new ScreenCell(ComputerName, 0, left), .. Layout];
    }
}
