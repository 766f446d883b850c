/*
 * Disposable screenshot source taking a maximum width and reporting a problem string.
 */
namespace FentaRix.Core.Platform;

public interface IScreenCapture : IDisposable
{
    string? Problem { get; }
    ScreenShot Capture(int maxWidth);
}
