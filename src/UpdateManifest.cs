using System.Collections.Generic;

namespace FentaRix.Core;

/// <summary>Manifesto de atualização.</summary>
public sealed record UpdateManifest(
    string Version,
    string Notes,
    Dictionary<string, UpdateFile> Files);

/// <summary>Arquivo versionado, com hash e tamanho.</summary>
public sealed record UpdateFile(string Name, string Sha256, long Size);
