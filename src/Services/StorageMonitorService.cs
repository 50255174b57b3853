namespace SwitchToolkit.Services;

/// <summary>
/// Storage helpers shared by the services.
/// </summary>
public static class StorageMonitorService
{
    /// <summary>
    /// Divides by 1024 until below 1024 or at TB, keeping up to two decimals: 1536 gives "1.5 KB".
    /// </summary>
    public static string FormatBytes(long bytes) => FileOperationService.FormatSize(bytes);
}
