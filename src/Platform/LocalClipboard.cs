namespace FentaRix.Core.Platform;

/// <summary>What a computer's clipboard holds: text, a PNG picture or file paths.</summary>
public sealed record LocalClipboard(string? Text, byte[]? Png, IReadOnlyList<string>? Files);
