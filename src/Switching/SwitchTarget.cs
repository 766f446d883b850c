namespace FentaRix.Core.Switching;

/// <summary>
/// Destino de um switch: tela e coordenada de entrada.
/// </summary>
public readonly record struct SwitchTarget(string Screen, int X, int Y);
