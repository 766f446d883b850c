using System.Collections.Generic;

namespace FentaRix.Core;

/// <summary>An update manifest.</summary>
public sealed record UpdateManifest(
    string Version,
    string Notes,
    Dictionary<string, UpdateFile> Files);

/// <summary>A versioned file, with its hash and size.</summary>
public sealed record UpdateFile(string Name, string Sha256, long Size);
