/*
 * Produces text reports about content already opened with LibHac: a header summary for one Nca,
 * and listings of entries in a PartitionFileSystem. Each public method does its work inside
 * Task.Run, writes to the injected ILogger, and wraps the outcome in OperationResult. Any
 * exception becomes a Fail result carrying the message instead of being thrown. FormatSize renders
 * byte counts for both the header report and the listings.
 */
using LibHac;
using LibHac.Fs;
using LibHac.FsSystem;
using LibHac.Tools.FsSystem;
using LibHac.Tools.FsSystem.NcaUtils;
using SwitchToolkit.Models;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace SwitchToolkit.Services;

public class NcaAnalysisService
{
    /// <summary>
    /// Receives every finished header report in full, a summary line from each listing, and a
    /// message for each failure.
    /// </summary>
    private readonly ILogger _logger;

    public NcaAnalysisService(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Builds a text report of the NCA header information.
    /// </summary>
    public async Task<OperationResult<string>> GetNcaHeaderInfoAsync(Nca nca)
    {
        try
        {
            // The builder is filled on a pool thread and read only after the await completes.
            var sb = new StringBuilder();

            await Task.Run(() =>
            {
                sb.AppendLine("═══ NCA HEADER INFORMATION ═══");
                sb.AppendLine();

                // Basic info
                sb.AppendLine($"Content Type: {nca.Header.ContentType}");
                sb.AppendLine($"Distribution Type: {nca.Header.DistributionType}");
                sb.AppendLine($"Title ID: {nca.Header.TitleId:X16}");
                sb.AppendLine($"Content Size: {FormatSize(nca.Header.NcaSize)}");
                sb.AppendLine($"SDK Version: {nca.Header.SdkVersion}");
                sb.AppendLine();

                // Rights info
                sb.AppendLine("Rights:");
                sb.AppendLine($"  Key Generation: {nca.Header.KeyGeneration}");
                sb.AppendLine($"  Key Index: {nca.Header.KeyAreaKeyIndex}");
                sb.AppendLine();

                // Section info
                sb.AppendLine("Sections:");
                // Section indexes 0 to 3 are checked. A section is printed only when it is both
                // enabled in the header and openable by this Nca; any other section gets no line
                // at all.
                for (int i = 0; i < 4; i++)
                {
                    if (nca.Header.IsSectionEnabled(i) && nca.CanOpenSection(i))
                    {
                        sb.AppendLine($"  [{i}] Enabled: Yes");

                        // Get FS header info
                        var fsHeader = nca.Header.GetFsHeader(i);
                        sb.AppendLine($"      Format Type: {fsHeader.FormatType}");
                        sb.AppendLine($"      Hash Type: {fsHeader.HashType}");
                    }
                }
            });

            var result = sb.ToString();
            _logger.Log(result);

            return OperationResult<string>.Ok(result, "Header info retrieved successfully");
        }
        catch (Exception ex)
        {
            _logger.Log($"❌ Failed to read header: {ex.Message}");
            return OperationResult<string>.Fail($"Failed to read header: {ex.Message}");
        }
    }

    /// <summary>
    /// Lists all applications in the archive
    /// </summary>
    public async Task<OperationResult<List<ApplicationInfo>>> ListApplicationsAsync(PartitionFileSystem pfs)
    {
        try
        {
            var apps = new List<ApplicationInfo>();

            await Task.Run(() =>
            {
                // Only root entries whose names end in ".cnmt.nca" match, and no NCA is opened.
                // Each match becomes an ApplicationInfo holding its file name, with TitleId and
                // Version set to "Unknown" and Type set to "Application".
                _logger.Log("Scanning for applications...");

                // Look for CNMT NCA files
                foreach (var entry in pfs.EnumerateEntries("/", "*.cnmt.nca"))
                {
                    try
                    {
                        var info = new ApplicationInfo
                        {
                            TitleId = "Unknown",
                            Version = "Unknown",
                            Type = "Application",
                            FileName = entry.Name
                        };
                        apps.Add(info);
                    }
                    catch (Exception ex)
                    {
                        _logger.Log($"  ⚠ Error reading {entry.Name}: {ex.Message}");
                    }
                }

                _logger.Log($"✓ Found {apps.Count} applications");
            });

            return OperationResult<List<ApplicationInfo>>.Ok(apps, $"Found {apps.Count} applications");
        }
        catch (Exception ex)
        {
            _logger.Log($"❌ Failed to list applications: {ex.Message}");
            return OperationResult<List<ApplicationInfo>>.Fail($"Failed to list applications: {ex.Message}");
        }
    }

    /// <summary>
    /// Lists all titles in the archive
    /// </summary>
    public async Task<OperationResult<List<string>>> ListTitlesAsync(PartitionFileSystem pfs)
    {
        try
        {
            var titles = new List<string>();

            await Task.Run(() =>
            {
                _logger.Log("Listing all titles...");

                // List all NCAs as titles
                foreach (var entry in pfs.EnumerateEntries())
                {
                    // EndsWith is case-sensitive here, so only names ending in lower-case ".nca"
                    // are listed. Each string is the name followed by its formatted size, for
                    // example "abc.nca (1.5 KB)".
                    if (entry.Name.EndsWith(".nca"))
                    {
                        titles.Add($"{entry.Name} ({FormatSize(entry.Size)})");
                    }
                }

                _logger.Log($"✓ Found {titles.Count} titles");
            });

            return OperationResult<List<string>>.Ok(titles, $"Found {titles.Count} titles");
        }
        catch (Exception ex)
        {
            _logger.Log($"❌ Failed to list titles: {ex.Message}");
            return OperationResult<List<string>>.Fail($"Failed to list titles: {ex.Message}");
        }
    }

    /// <summary>
    /// Lists all NCA files in the archive
    /// </summary>
    public async Task<OperationResult<List<string>>> ListNcaFilesAsync(PartitionFileSystem pfs)
    {
        try
        {
            var ncaFiles = new List<string>();

            await Task.Run(() =>
            {
                _logger.Log("Listing NCA files...");

                foreach (var entry in pfs.EnumerateEntries())
                {
                    // Uses the same filter and format as ListTitlesAsync, so for the same
                    // partition both return the same strings.
                    if (entry.Name.EndsWith(".nca"))
                    {
                        ncaFiles.Add($"{entry.Name} ({FormatSize(entry.Size)})");
                    }
                }

                _logger.Log($"✓ Found {ncaFiles.Count} NCA files");
            });

            return OperationResult<List<string>>.Ok(ncaFiles, $"Found {ncaFiles.Count} NCA files");
        }
        catch (Exception ex)
        {
            _logger.Log($"❌ Failed to list NCA files: {ex.Message}");
            return OperationResult<List<string>>.Fail($"Failed to list NCA files: {ex.Message}");
        }
    }

    private string FormatSize(long bytes)
    {
        // Divides by 1024 until the value drops below 1024 or the unit reaches TB, then prints up
        // to two decimals with trailing zeros dropped. For example, 1536 gives "1.5 KB", 1048576
        // gives "1 MB" and 1023 stays "1023 B". Negative input skips the loop and prints in bytes.
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }

    /// <summary>
    /// Information about an application.
    /// </summary>
    public class ApplicationInfo
    {
        public string TitleId { get; set; }
        public string Version { get; set; }
        public string Type { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
    /// Single-method sink passed to the constructor; every report and error message in this class
    /// goes through Log.
    /// </summary>
    public interface ILogger
    {
        void Log(string message);
    }
}
