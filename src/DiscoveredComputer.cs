namespace FentaRix.Core;

/// <summary>One auto-discovered computer.</summary>
public sealed record DiscoveredComputer(
    string Name, Role Role, OsKind Os, bool IsLaptop, string Address, int Port);
