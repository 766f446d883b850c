namespace FentaRix.Core;

/// <summary>One timestamped line on standard error for each event.</summary>
public static class Log
{
    public static void Info(string message) => Write(message);

    public static void Error(string message, Exception ex) => Write($"{message}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string line) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}");
}
