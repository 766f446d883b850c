/*
 * The stage a file transfer reports in each progress update.
 */
namespace FentaRix.Core.Clipboard;

public enum TransferState
{
    Running,
    Completed,
    Failed,
    Cancelled,
}
