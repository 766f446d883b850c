/*
 * Holds an operating system kind and a laptop flag for one machine.
 */
namespace FentaRix.Core.Platform;

public sealed record ThisMachine(OsKind Os, bool IsLaptop)
{
    /// <summary>
    /// One instance, created once and returned on every access, with OsKind.Unknown and IsLaptop
    /// false.
    /// </summary>
    public static ThisMachine Unknown { get; } = new(OsKind.Unknown, false);
}
