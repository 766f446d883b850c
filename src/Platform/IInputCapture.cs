namespace FentaRix.Core.Platform;

/// <summary>This PC's keyboard and mouse hooks. Disposing them lets the input go.</summary>
public interface IInputCapture : IDisposable
{
    void Start(ICaptureSink sink);
}
