namespace FentaRix.Core;

/// <summary>One helper connected to the main PC now.</summary>
public sealed record ConnectedComputer(
    string Name, OsKind Os, bool IsLaptop, string Version, string Address, int LatencyMs);
