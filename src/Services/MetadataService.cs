/*
 * Builds a GameItem for each file path, filling in name, type, size and date. When the file opens
 * as a partition file system and a KeySet is present, it also reads the NCAs with LibHac to get
 * the title ID, title, developer, version and icon. ExtractMetadata takes the title ID from the
 * first NCA that loads and hands the first control NCA to ExtractControlData, which parses
 * control.nacp and loads the first icon file found. Failures are logged and swallowed, so each
 * call returns an item, possibly with file information only. ExtractMetadataBatch runs
 * ExtractMetadata one file at a time and reports progress after each file.
 */
using SwitchToolkit.Models;
using LibHac;
using LibHac.Common;
using LibHac.Common.Keys;
using LibHac.Fs;
using LibHac.Fs.Fsa;
using LibHac.FsSystem;
using LibHac.Tools.FsSystem;
using LibHac.Tools.FsSystem.NcaUtils;
using Microsoft.Maui.Controls;
using System.IO;
using System.Text;

namespace SwitchToolkit.Services;

/// <summary>
/// Extracts metadata from NSP files (title, version, title ID, icon)
/// </summary>
public class MetadataService
{
    /// <summary>
    /// May be null, in which case ExtractMetadata skips all NCA reading and returns items holding
    /// file information only.
    /// </summary>
    private readonly KeySet _keySet;
    private readonly Horizon _horizon;

    public MetadataService(KeySet keySet, Horizon horizon)
    {
        _keySet = keySet;
        _horizon = horizon;
    }

    /// <summary>
    /// Extract complete metadata from an NSP file
    /// </summary>
    public async Task<GameItem> ExtractMetadata(string nspPath)
    {
        Android.Util.Log.Info("MetadataService", $"Extracting metadata from: {System.IO.Path.GetFileName(nspPath)}");

        // FileType is the upper-cased extension without its dot; for example, "game.nsz" gives
        // "NSZ", and a path with no extension gives an empty string.
        var gameItem = new GameItem
        {
            FileName = System.IO.Path.GetFileName(nspPath),
            FilePath = nspPath,
            FileType = System.IO.Path.GetExtension(nspPath).ToUpperInvariant().TrimStart('.')
        };

        try
        {
            // Get file size
            var fileInfo = new System.IO.FileInfo(nspPath);
            // FileInfo.Length throws for a missing file; the outer catch logs it and the item is
            // returned without size or NCA metadata.
            gameItem.FileSizeBytes = fileInfo.Length;
            gameItem.FileSize = gameItem.FormattedSize;
            gameItem.LastModified = fileInfo.LastWriteTime;

            // For NSP/PFS0 - use LibHac library reading
            await Task.Run(() =>
            {
                try
                {
                    // The local storage is disposed when this lambda ends, so every NCA read below
                    // must happen inside it.
                    using var nspFile = new LocalStorage(nspPath, System.IO.FileAccess.Read);

                    // Use the PartitionFileSystem class to properly handle LibHac's format
                    var pfs = new LibHac.FsSystem.PartitionFileSystem();
                    pfs.Initialize(nspFile).ThrowIfFailure();

                    Android.Util.Log.Info("MetadataService", "Opened NSP, scanning for NCAs...");

                    // The key check comes after the partition is opened, so a file that isn't a
                    // valid partition logs an open failure even when no keys are loaded.
                    if (_keySet == null)
                    {
                        Android.Util.Log.Error("MetadataService", "KeySet is null - cannot decrypt NCAs. Please load prod.keys in Settings.");
                        return;
                    }

                    foreach (var entry in pfs.EnumerateEntries("/", "*.nca"))
                    {
                        try
                        {
                            using var ncaFile = new UniqueRef<IFile>();
                            pfs.OpenFile(ref ncaFile.Ref, ("/" + entry.Name).ToU8Span(), OpenMode.Read).ThrowIfFailure();

                            // Create NCA from the file
                            var nca = new LibHac.Tools.FsSystem.NcaUtils.Nca(_keySet, ncaFile.Release().AsStorage());

                            // Try to extract Title ID from first NCA's header
                            if (string.IsNullOrEmpty(gameItem.TitleId))
                            {
                                // TitleId is formatted as 16 upper-case hex digits with leading
                                // zeros; for example, 0x1234 becomes "0000000000001234".
                                gameItem.TitleId = nca.Header.TitleId.ToString("X16");
                                Android.Util.Log.Info("MetadataService", $"Extracted Title ID: {gameItem.TitleId}");
                            }

                            // Check if this is a control NCA (contains NACP)
                            if (nca.Header.ContentType == NcaContentType.Control)
                            {
                                Android.Util.Log.Info("MetadataService", $"Found control NCA: {entry.Name}");
                                ExtractControlData(nca, gameItem);
                                // The scan stops at the first control NCA. TitleId is taken before
                                // this check, so it is set even when the control NCA comes first.
                                break; // Found control NCA, stop looking
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing NCA is skipped and the loop moves on, so one unreadable
                            // NCA doesn't stop the search for the control NCA.
                            Android.Util.Log.Warn("MetadataService", $"Failed to load NCA {entry.Name}: {ex.Message}");
                        }
                    }

                    Android.Util.Log.Info("MetadataService", $"Metadata extraction complete - Title: {gameItem.TitleName ?? "Unknown"}, ID: {gameItem.TitleId ?? "Unknown"}");
                }
                catch (Exception ex)
                {
                    Android.Util.Log.Error("MetadataService", $"Failed to open NSP: {ex.Message}");
                }
            });
        }
        catch (Exception ex)
        {
            Android.Util.Log.Warn("MetadataService", $"Failed to extract metadata from {nspPath}: {ex.Message}");
        }

        return gameItem;
    }

    /// <summary>
    /// Extract metadata from control.nacp file
    /// </summary>
    private void ExtractControlData(Nca controlNca, GameItem gameItem)
    {
        // Opens the control NCA's data section without integrity checks, copies text fields from
        // control.nacp, and then loads an icon. An exception partway through keeps whatever fields
        // were already set.
        try
        {
            // Open ControlFS
            var controlFs = controlNca.OpenFileSystem(NcaSectionType.Data, IntegrityCheckLevel.None);

            // Find and read control.nacp
            using var nacpFile = new UniqueRef<IFile>();
            var result = controlFs.OpenFile(ref nacpFile.Ref, "/control.nacp".ToU8Span(), OpenMode.Read);

            // If control.nacp can't be opened, the text fields stay unset but the icon lookup
            // still runs.
            if (result.IsSuccess())
            {
                // Read the NACP block
                var nacpBytes = new byte[0x4000];
                // Reads up to 0x4000 bytes from offset 0. A shorter file leaves the tail of the
                // buffer zeroed, and the searches below treat those zeros as string ends.
                result = nacpFile.Get.Read(out var bytesRead, 0, nacpBytes);
                result.ThrowIfFailure();

                var titleBytes = new byte[512];
                Array.Copy(nacpBytes, 0, titleBytes, 0, 512);
                // Each field is a fixed slot ended by its first zero byte. Bytes 0 to 511 hold the
                // UTF-8 title, 0x200 to 0x2FF the UTF-8 developer, and 0x3060 to 0x306F the ASCII
                // version. A slot starting with zero (index 0), or containing no zero at all
                // (index -1), leaves its field unset.
                var titleEndIndex = Array.IndexOf(titleBytes, (byte)0);
                if (titleEndIndex > 0)
                {
                    gameItem.TitleName = System.Text.Encoding.UTF8.GetString(titleBytes, 0, titleEndIndex).Trim();
                }

                var devBytes = new byte[256];
                Array.Copy(nacpBytes, 0x0200, devBytes, 0, 256);
                var devEndIndex = Array.IndexOf(devBytes, (byte)0);
                if (devEndIndex > 0)
                {
                    gameItem.Developer = System.Text.Encoding.UTF8.GetString(devBytes, 0, devEndIndex).Trim();
                }

                var verBytes = new byte[16];
                Array.Copy(nacpBytes, 0x3060, verBytes, 0, 16);
                var verEndIndex = Array.IndexOf(verBytes, (byte)0);
                if (verEndIndex > 0)
                {
                    gameItem.Version = System.Text.Encoding.ASCII.GetString(verBytes, 0, verEndIndex).Trim();
                }
            }

            // Extract icon (Switch icons are typically JPEG format)
            string[] iconPaths = { "/icon_AmericanEnglish.dat", "/icon_BritishEnglish.dat", "/icon_Japanese.dat", "/icon_French.dat", "/icon_German.dat", "/icon_Italian.dat", "/icon_Spanish.dat" };

            // One UniqueRef is reused for every candidate, and the candidates are tried in the
            // order listed.
            using var iconFile = new UniqueRef<IFile>();
            foreach (var iconPath in iconPaths)
            {
                result = controlFs.OpenFile(ref iconFile.Ref, iconPath.ToU8Span(), OpenMode.Read);
                if (result.IsSuccess())
                {
                    result = iconFile.Get.GetSize(out long iconSize);
                    result.ThrowIfFailure();
                    // Icons of zero bytes, or of 5,000,000 bytes or more, are not loaded. The
                    // break still runs in that case, so later language icons are not tried either.
                    if (iconSize > 0 && iconSize < 5000000) // Max 5MB for icon
                    {
                        // Icon is built over these bytes and opens a new MemoryStream on
                        // gameItem.IconData each time the image source asks for a stream.
                        gameItem.IconData = new byte[iconSize];
                        result = iconFile.Get.Read(out var bytesRead, 0, gameItem.IconData);
                        result.ThrowIfFailure();

                        // Create ImageSource from JPEG data
                        gameItem.Icon = ImageSource.FromStream(() => new MemoryStream(gameItem.IconData));
                    }
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Android.Util.Log.Warn("MetadataService", $"Failed to extract control data: {ex.Message}");
        }
    }

    /// <summary>
    /// Extract metadata from multiple NSP files asynchronously
    /// </summary>
    public async Task<List<GameItem>> ExtractMetadataBatch(IEnumerable<string> filePaths, IProgress<ProgressInfo> progress = null)
    {
        var results = new List<GameItem>();
        // Files are processed in order, each finished before the next starts, so the results keep
        // input order and hold one item per path, including failures.
        var filePathsList = filePaths.ToList();
        int totalFiles = filePathsList.Count;
        int processedFiles = 0;

        foreach (var filePath in filePathsList)
        {
            var item = await ExtractMetadata(filePath);
            results.Add(item);

            processedFiles++;
            // BytesProcessed and TotalBytes carry file counts here: for three paths the reports
            // are 1/3, 2/3 and 3/3, and Status names the file just finished.
            progress?.Report(new ProgressInfo
            {
                BytesProcessed = processedFiles,
                TotalBytes = totalFiles,
                Status = $"Processing {System.IO.Path.GetFileName(filePath)}..."
            });
        }

        return results;
    }
}
