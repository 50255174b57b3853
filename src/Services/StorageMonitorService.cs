namespace SwitchToolkit.Services;

/// <summary>
/// Storage helpers shared by the services.
/// </summary>
public static class StorageMonitorService
{
    /// <summary>
    /// Divides by 1024 until below 1024 or at TB, keeping up to two decimals: 1536 gives "1.5 KB".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int unitIndex = 0;
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }
        return $"{size:0.##} {units[unitIndex]}";
    }
}
