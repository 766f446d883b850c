using System.Text.Json.Serialization;

namespace FentaRix.Core.Protocol;

/// <summary>
/// A key as the PC itself names it, carried as-is in the protocol.
/// This is expressly NOT a platform-independent key taxonomy.
/// Windows uses the core today: VK + scanCode + extended.
/// </summary>
public readonly record struct PcKey(
    [property: JsonPropertyName("vk")] ushort VirtualKey,
    [property: JsonPropertyName("sc")] ushort ScanCode,
    [property: JsonPropertyName("x")] bool Extended);
