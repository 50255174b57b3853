namespace SwitchToolkit.Models;

/// <summary>
/// A progress report: how much of the total is done, and what is being worked on.
/// </summary>
public class ProgressInfo
{
    public long BytesProcessed { get; set; }
    public long TotalBytes { get; set; }
    public string Status { get; set; } = string.Empty;
}
