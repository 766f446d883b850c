using System.Text.Json.Serialization;

namespace FentaRix.Core.Protocol;

/// <summary>
/// v3.4 — Tasta PC-autoritair in protocol.
/// Dit is uitdrukkelijk GEEN platformonafhankelijke key taxonomy.
/// Windows gebruikt vandaag de kern: VK + scanCode + extended.
/// </summary>
public readonly record struct PcKey(
    [property: JsonPropertyName("vk")] ushort VirtualKey,
    [property: JsonPropertyName("sc")] ushort ScanCode,
    [property: JsonPropertyName("x")] bool Extended);
