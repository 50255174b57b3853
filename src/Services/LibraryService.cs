/*
 * Keeps the current library folder, scans it for game and archive files, and filters, deletes and
 * totals lists of GameItem. The folder comes from a saved preference. If none is saved, it falls
 * back to the public Downloads folder and then to the external storage root. It is loaded in the
 * constructor and loaded again whenever it is found null or empty. ScanLibraryAsync collects the
 * matching paths under that folder, passes them all to the injected MetadataService to build one
 * item per file, and sorts the result. SearchGames and GetLibraryStats work on whatever list the
 * caller passes in, such as a scan result.
 */
using SwitchToolkit.Models;
using LibHac;
using LibHac.Tools.FsSystem;
using Android.OS;
using Microsoft.Maui.Storage;

namespace SwitchToolkit.Services;

/// <summary>
/// Manages game library: scanning, searching, loading, and deleting games
/// </summary>
public class LibraryService
{
    /// <summary>
    /// Turns each found path into a GameItem; ScanLibraryAsync is the only method here that uses
    /// it.
    /// </summary>
    private readonly MetadataService _metadataService;
    /// <summary>
    /// Null or empty means no usable path yet; GetLibraryPath then runs LoadLibraryPath again, so a
    /// failed load is retried on the next access.
    /// </summary>
    private string _libraryPath = null;

    public LibraryService(MetadataService metadataService)
    {
        _metadataService = metadataService;
        LoadLibraryPath();
    }

    /// <summary>
    /// Get the library folder path, using saved preference or Downloads folder as default
    /// </summary>
    public string GetLibraryPath()
    {
        if (string.IsNullOrEmpty(_libraryPath))
        {
            LoadLibraryPath();
        }

        return _libraryPath;
    }

    /// <summary>
    /// Set the library folder path and save to preferences
    /// </summary>
    public void SetLibraryPath(string path)
    {
        Android.Util.Log.Info("LibraryService", $"Setting library path: {path}");
        // No check is made that the folder exists. An empty string is stored and saved as given,
        // and the next GetLibraryPath call then treats it as unset and falls back to Downloads.
        _libraryPath = path;

        // Save to Preferences so it persists between app sessions
        Microsoft.Maui.Storage.Preferences.Set("library_path", path);
        Android.Util.Log.Info("LibraryService", "Library path saved to preferences");
    }

    /// <summary>
    /// Load library path from preferences or default to Downloads folder
    /// </summary>
    private void LoadLibraryPath()
    {
        try
        {
            // The empty-string default is what marks "no saved preference", and a saved empty path
            // is read the same way.
            _libraryPath = Microsoft.Maui.Storage.Preferences.Get("library_path", "");
            Android.Util.Log.Info("LibraryService", $"Loaded library path from preferences: '{_libraryPath}'");

            if (string.IsNullOrEmpty(_libraryPath))
            {
                // Default to Downloads folder ONLY if no preference exists
                var downloadsDir = Android.OS.Environment.GetExternalStoragePublicDirectory(
                    Android.OS.Environment.DirectoryDownloads);

                // If the public Downloads directory can't be resolved, the external storage root
                // is used instead, and that may itself come back null.
                if (downloadsDir != null && !string.IsNullOrEmpty(downloadsDir.AbsolutePath))
                {
                    _libraryPath = downloadsDir.AbsolutePath;
                    Android.Util.Log.Info("LibraryService", $"Using Downloads folder: {_libraryPath}");
                }
                else
                {
                    _libraryPath = Android.OS.Environment.ExternalStorageDirectory?.AbsolutePath;
                    Android.Util.Log.Info("LibraryService", $"Using external storage: {_libraryPath}");
                }
            }
        }
        catch (Exception ex)
        {
            Android.Util.Log.Error("LibraryService", $"Error loading library path: {ex.Message}");
            // Null here makes the next GetLibraryPath call retry the whole load.
            _libraryPath = null;
        }
    }

    /// <summary>
    /// Scan library folder for all supported game files
    /// </summary>
    /// <param name="progress">Optional progress reporter</param>
    /// <returns>List of discovered games</returns>
    public async Task<List<GameItem>> ScanLibraryAsync(IProgress<ProgressInfo> progress = null)
    {
        var games = new List<GameItem>();
        var libraryPath = GetLibraryPath();

        // A missing or unset folder yields an empty list rather than an exception, so callers see
        // the same result as for a folder with no games.
        if (string.IsNullOrEmpty(libraryPath) || !Directory.Exists(libraryPath))
        {
            Android.Util.Log.Warn("LibraryService", $"Library path not set or doesn't exist: {libraryPath}");
            return games;
        }

        try
        {
            Android.Util.Log.Info("LibraryService", $"Starting scan of library folder: {libraryPath}");

            // Get all supported files with subdirectory search
            var nspFiles = new List<string>();
            var nszFiles = new List<string>();
            var rarFiles = new List<string>();
            var zipFiles = new List<string>();
            var sevenZipFiles = new List<string>();

            // Try to find files, catch any errors
            try
            {
                // Each extension is searched in its own try. If one recursive GetFiles call
                // throws, only that extension's results are lost and the others are still
                // collected.
                nspFiles.AddRange(Directory.GetFiles(libraryPath, "*.nsp", SearchOption.AllDirectories));
            }
            catch (Exception ex)
            {
                Android.Util.Log.Error("LibraryService", $"Error getting NSP files: {ex.Message}");
            }

            try
            {
                nszFiles.AddRange(Directory.GetFiles(libraryPath, "*.nsz", SearchOption.AllDirectories));
            }
            catch (Exception ex)
            {
                Android.Util.Log.Error("LibraryService", $"Error getting NSZ files: {ex.Message}");
            }

            try
            {
                rarFiles.AddRange(Directory.GetFiles(libraryPath, "*.rar", SearchOption.AllDirectories));
            }
            catch (Exception ex)
            {
                Android.Util.Log.Error("LibraryService", $"Error getting RAR files: {ex.Message}");
            }

            try
            {
                zipFiles.AddRange(Directory.GetFiles(libraryPath, "*.zip", SearchOption.AllDirectories));
            }
            catch (Exception ex)
            {
                Android.Util.Log.Error("LibraryService", $"Error getting ZIP files: {ex.Message}");
            }

            try
            {
                sevenZipFiles.AddRange(Directory.GetFiles(libraryPath, "*.7z", SearchOption.AllDirectories));
            }
            catch (Exception ex)
            {
                Android.Util.Log.Error("LibraryService", $"Error getting 7Z files: {ex.Message}");
            }

            Android.Util.Log.Info("LibraryService", $"Found {nspFiles.Count} NSP, {nszFiles.Count} NSZ, {rarFiles.Count} RAR, {zipFiles.Count} ZIP, {sevenZipFiles.Count} 7Z files");

            foreach (var nsp in nspFiles)
            {
                Android.Util.Log.Info("LibraryService", $"NSP found: {nsp}");
            }

            foreach (var nsz in nszFiles)
            {
                Android.Util.Log.Info("LibraryService", $"NSZ found: {nsz}");
            }

            // Paths are grouped in the order NSP, NSZ, RAR, ZIP, 7Z. Archive files go through the
            // same extractor, and any file that can't be opened as a partition comes back holding
            // only its name, type, size and date.
            var allFiles = nspFiles.Concat(nszFiles).Concat(rarFiles).Concat(zipFiles).Concat(sevenZipFiles).ToList();
            if (allFiles.Count == 0)
            {
                Android.Util.Log.Warn("LibraryService", "No files found!");
                return games;
            }

            // Progress is forwarded unchanged; MetadataService reports one step per file, so the
            // caller sees file counts rather than bytes.
            Android.Util.Log.Info("LibraryService", $"Total files to process: {allFiles.Count}");

            // Extract metadata from all files
            games = await _metadataService.ExtractMetadataBatch(allFiles, progress);

            // Sorting uses the default string comparer, so items with no TitleName come first and
            // items with equal titles are ordered by FileName.
            Android.Util.Log.Info("LibraryService", $"Metadata extraction complete. Games returned: {games.Count}");

            // Sort by title then filename
            games = games.OrderBy(g => g.TitleName).ThenBy(g => g.FileName).ToList();
        }
        catch (Exception ex)
        {
            // If extraction throws, games is still the empty list created at the start. If sorting
            // throws, the unsorted extraction result is returned.
            Android.Util.Log.Error("LibraryService", $"Error scanning library: {ex.Message}\n{ex.StackTrace}");
        }

        return games;
    }

    /// <summary>
    /// Search games by title, filename, title ID or developer
    /// </summary>
    public List<GameItem> SearchGames(IEnumerable<GameItem> games, string searchText)
    {
        // Null, empty or whitespace-only text returns a new list holding every game, unfiltered.
        if (string.IsNullOrWhiteSpace(searchText))
            return games.ToList();

        // Both sides are lowercased invariantly, which makes this a case-insensitive substring
        // match; for example, "RACE" matches a TitleName of "Space Racer". TitleName, TitleId and
        // Developer may be null and then simply don't match, while FileName is used directly.
        var search = searchText.ToLowerInvariant();
        return games.Where(g =>
            (g.TitleName?.ToLowerInvariant().Contains(search) ?? false) ||
            g.FileName.ToLowerInvariant().Contains(search) ||
            (g.TitleId?.ToLowerInvariant().Contains(search) ?? false) ||
            (g.Developer?.ToLowerInvariant().Contains(search) ?? false)
        ).ToList();
    }

    /// <summary>
    /// Delete a game file from the library
    /// </summary>
    public async Task<OperationResult> DeleteGameAsync(GameItem game)
    {
        try
        {
            // The delete runs on a pool thread. A file that is already gone is not an error, and a
            // success result naming it is still returned.
            await Task.Run(() =>
            {
                if (File.Exists(game.FilePath))
                {
                    File.Delete(game.FilePath);
                }
            });

            return OperationResult.CreateSuccess($"Deleted {game.FileName}");
        }
        catch (Exception ex)
        {
            // Any exception from the delete, such as missing permission, is returned inside the
            // failure result rather than thrown.
            return OperationResult.CreateFailure($"Failed to delete: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Get library statistics
    /// </summary>
    public (int TotalGames, long TotalSizeBytes) GetLibraryStats(IEnumerable<GameItem> games)
    {
        // The sequence is materialized once so that Count and Sum don't enumerate it twice; an
        // empty input gives (0, 0).
        var gameList = games.ToList();
        return (gameList.Count, gameList.Sum(g => g.FileSizeBytes));
    }
}
