/*
 * Checks that a game container file can be read by parsing it with LibHac according to its
 * extension. What it finds is logged through the injected ILogger, and the outcome comes back as
 * an OperationResult instead of an exception. OpenFileAsync is the entry point: it builds a
 * FileInfo record and dispatches to a per-format validator that runs on the thread pool. Any
 * exception from those validators becomes a failed result. The service also owns a cache
 * directory, created by the constructor when absent, whose total size can be measured and whose
 * contents can be deleted.
 */
using SwitchToolkit.Models;
using LibHac;
using LibHac.Common.Keys;
using LibHac.Fs;
using LibHac.FsSystem;
using LibHac.Tools.Fs;
using LibHac.Tools.FsSystem;
using LibHac.Tools.FsSystem.NcaUtils;
using System;
using System.IO;
using System.Threading.Tasks;

namespace SwitchToolkit.Services;

/// <summary>
/// Service for file operations (opening files, validating, processing)
/// </summary>
public class FileOperationService
{
    /// <summary>
    /// Root directory for GetCacheSizeAsync and ClearCacheAsync. ClearCacheAsync empties it but
    /// keeps the directory itself.
    /// </summary>
    private readonly string _cacheDirectory;
    private readonly ILogger _logger;

    public interface ILogger
    {
        void Log(string message);
    }

    public FileOperationService(ILogger logger, string cacheDirectory)
    {
        _logger = logger;
        _cacheDirectory = cacheDirectory;
        
        // Errors from creating the directory are not caught, so a bad or unwritable cacheDirectory
        // makes the constructor throw.
        if (!Directory.Exists(_cacheDirectory))
        {
            Directory.CreateDirectory(_cacheDirectory);
        }
    }

    /// <summary>
    /// Opens and validates a file (NCA, NSP, or directory)
    /// </summary>
    public async Task<OperationResult<FileInfo>> OpenFileAsync(string filePath, KeySet keySet)
    {
        try
        {
            // This check runs before the extension switch, so a missing file reports File not
            // found even when its extension is unsupported.
            if (!File.Exists(filePath))
            {
                return OperationResult<FileInfo>.Fail("File not found");
            }

            // Only the last extension counts, and ToLower makes the match case-insensitive. For
            // example, Game.NSP becomes .nsp, while game.nsp.part becomes .part and is rejected by
            // the default branch.
            var extension = Path.GetExtension(filePath).ToLower();
            var fileName = Path.GetFileName(filePath);

            _logger.Log($"Opening file: {fileName}");
            _logger.Log($"Type: {extension}");
            _logger.Log($"Size: {FormatSize(new System.IO.FileInfo(filePath).Length)}");

            // FileInfo here is the nested record type further down, which hides System.IO.FileInfo
            // inside this class; that is why the size is read through the fully qualified name.
            var fileInfo = new FileInfo
            {
                Path = filePath,
                Name = fileName,
                Extension = extension,
                Size = new System.IO.FileInfo(filePath).Length
            };

            // Each validator either returns normally or throws. Type is set only after it returns,
            // and a throw jumps to the outer catch, so the caller gets a failure instead of a
            // half-filled record.
            switch (extension)
            {
                case ".nca":
                    // Validate NCA file
                    await ValidateNcaAsync(filePath, keySet);
                    fileInfo.Type = FileType.Nca;
                    break;

                case ".nsp":
                    // Validate NSP structure
                    await ValidateNspAsync(filePath);
                    fileInfo.Type = FileType.Nsp;
                    break;

                case ".xci":
                    // Validate XCI file
                    await ValidateXciAsync(filePath, keySet);
                    fileInfo.Type = FileType.Xci;
                    break;

                case ".nsz":
                    // NSZ files are compressed NSPs, accepted without further validation
                    fileInfo.Type = FileType.Nsz;
                    _logger.Log($"✓ NSZ file detected (compressed NSP)");
                    break;

                default:
                    return OperationResult<FileInfo>.Fail($"Unsupported file type: {extension}");
            }

            _logger.Log($"✓ File opened successfully");
            return OperationResult<FileInfo>.Ok(fileInfo, "File opened successfully");
        }
        catch (Exception ex)
        {
            _logger.Log($"❌ Failed to open file: {ex.Message}");
            return OperationResult<FileInfo>.Fail($"Failed to open file: {ex.Message}");
        }
    }

    private async Task ValidateNcaAsync(string filePath, KeySet keySet)
    {
        // Task.Run moves the blocking LibHac parse off the calling thread. Exceptions raised
        // inside it surface at the await and reach the catch in OpenFileAsync.
        await Task.Run(() =>
        {
            using (var file = File.OpenRead(filePath))
            {
                // The Nca reads from the stream opened above, so it is used only inside this using
                // block, before the stream is disposed. X16 pads the title ID to 16 upper-case hex
                // digits, so 255 prints as 00000000000000FF.
                var nca = new Nca(keySet, file.AsStorage());
                _logger.Log($"  Content Type: {nca.Header.ContentType}");
                _logger.Log($"  Title ID: {nca.Header.TitleId:X16}");
                _logger.Log($"  Size: {FormatSize(nca.Header.NcaSize)}");
            }
        });
    }

    private async Task ValidateNspAsync(string filePath)
    {
        await Task.Run(() =>
        {
            using (var file = File.OpenRead(filePath))
            using (var storage = file.AsStorage())
            {
                var pfs = new PartitionFileSystem();
                
                // A failed initialisation throws, so OpenFileAsync reports the file as unreadable.
                var result = pfs.Initialize(storage);
                if (result.IsSuccess())
                {
                    int ncaCount = 0;
                    // Counts entries whose name ends in .nca using a case-sensitive match, so .NCA
                    // entries are not counted. The count is only logged and does not affect
                    // success.
                    foreach (var entry in pfs.EnumerateEntries())
                    {
                        if (entry.Name.EndsWith(".nca"))
                            ncaCount++;
                    }
                    _logger.Log($"  Contains {ncaCount} NCA files");
                }
                else
                {
                    throw new InvalidDataException("Failed to initialize partition file system");
                }
            }
        });
    }

    private async Task ValidateXciAsync(string filePath, KeySet keySet)
    {
        await Task.Run(() =>
        {
            using (var file = File.OpenRead(filePath))
            using (var storage = file.AsStorage())
            {
                // Constructing the Xci parses the card image with the supplied keys. As with the
                // other validators, any exception propagates to OpenFileAsync, and the
                // update-partition check is only reported, not required.
                var xci = new Xci(keySet, storage);
                _logger.Log($"  XCI file validated");
                _logger.Log($"  Has Update: {xci.HasPartition(XciPartitionType.Update)}");
            }
        });
    }

    /// <summary>
    /// Gets the size of the app's cache directory
    /// </summary>
    public async Task<long> GetCacheSizeAsync()
    {
        try
        {
            long totalSize = 0;
            // The sum is accumulated in the captured local on the pool thread and read only after
            // the await has completed.
            await Task.Run(() =>
            {
                if (Directory.Exists(_cacheDirectory))
                {
                    var dirInfo = new DirectoryInfo(_cacheDirectory);
                    foreach (var file in dirInfo.GetFiles("*", SearchOption.AllDirectories))
                    {
                        totalSize += file.Length;
                    }
                }
            });
            return totalSize;
        }
        catch
        {
            // Any exception, such as a file vanishing or access being denied partway through the
            // walk, discards the partial sum. The result is 0, so 0 can mean either an empty cache
            // or a failed scan.
            return 0;
        }
    }

    /// <summary>
    /// Clears the entire cache directory
    /// </summary>
    public async Task<OperationResult> ClearCacheAsync()
    {
        try
        {
            _logger.Log($"Clearing cache directory...");
            
            int deletedFiles = 0;
            int deletedFolders = 0;

            // Files are deleted first across all subfolders, then each top-level subfolder is
            // deleted recursively. deletedFolders therefore counts only direct children of the
            // cache root: a/b/c.bin counts as one file and one folder.
            await Task.Run(() =>
            {
                if (Directory.Exists(_cacheDirectory))
                {
                    // Delete files first
                    var files = Directory.GetFiles(_cacheDirectory, "*", SearchOption.AllDirectories);
                    foreach (var file in files)
                    {
                        File.Delete(file);
                        deletedFiles++;
                    }

                    // Delete directories (leave the root cache directory)
                    var directories = Directory.GetDirectories(_cacheDirectory);
                    foreach (var dir in directories)
                    {
                        Directory.Delete(dir, true);
                        deletedFolders++;
                    }
                }
            });

            _logger.Log($"✓ Cleared {deletedFiles} files and {deletedFolders} folders");
            return OperationResult.Ok($"Cleared {deletedFiles} files");
        }
        catch (Exception ex)
        {
            // A failure partway through leaves everything already deleted gone, and the counts
            // gathered so far are not reported.
            _logger.Log($"❌ Failed to clear cache: {ex.Message}");
            return OperationResult.Fail($"Failed to clear cache: {ex.Message}");
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached, then prints up to two
    /// decimals. For example, 1536 gives 1.5 KB, 1500000 gives 1.43 MB, and zero or any negative
    /// value stays in bytes.
    /// </summary>
    internal static string FormatSize(long bytes)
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

    /// <summary>
    /// Describes a file accepted by OpenFileAsync. Size is the byte length read when the file was
    /// opened.
    /// </summary>
    public class FileInfo
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string Extension { get; set; }
        public long Size { get; set; }
        public FileType Type { get; set; }
    }

    /// <summary>
    /// Unknown is the enum's default value. OpenFileAsync sets one of the other four for each
    /// extension it accepts.
    /// </summary>
    public enum FileType
    {
        Unknown,
        Nca,
        Nsp,
        Xci,
        Nsz
    }
}
