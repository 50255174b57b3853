using Android.Content;
using Android.OS;
using Android.Provider;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using LibHac.Common.Keys;
using LibHac;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;


namespace SwitchToolkit;

public partial class FileManagerPage : ContentPage
{
    private const string TAG = "FileManager";
    private string _currentPath = string.Empty;
    private string _selectedFilePath = string.Empty;
    private readonly SwitchToolkit.Services.LibraryService _libraryService;
    private readonly SwitchToolkit.Services.MetadataService _metadataService;

    public FileManagerPage()
    {
        InitializeComponent();
        var keySet = App.GlobalKeySet;
        var horizon = App.GlobalHorizon ?? new LibHac.Horizon(new LibHac.HorizonConfiguration());
        _metadataService = new SwitchToolkit.Services.MetadataService(keySet, horizon);
        _libraryService = new SwitchToolkit.Services.LibraryService(_metadataService);
        
        // Default to external storage downloads
        var downloadsPath = Android.OS.Environment
            .GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads)?.AbsolutePath;
            
        // Falls back to a fixed path when the public Downloads directory is unavailable. The same
        // fallback is used by the Downloads button and PickFolder.
        _currentPath = downloadsPath ?? "/sdcard/Download";
        LoadDirectory(_currentPath);
    }

    private void LoadDirectory(string path)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                UpdateStatus($"Directory not found: {path}");
                return;
            }

            // The path is committed only after the existence check, so a bad path leaves the
            // previous listing and path in place.
            _currentPath = path;
            CurrentPathLabel.Text = path;
            FileListContainer.Children.Clear();

            // Get directories first
            var directories = Directory.GetDirectories(path).OrderBy(d => d);
            
            // Get files
            var files = Directory.GetFiles(path).OrderBy(f => f);

            // Add directories
            foreach (var dir in directories)
            {
                var dirName = Path.GetFileName(dir);
                var frame = CreateFileItem("📁", dirName, dir, isDirectory: true);
                FileListContainer.Children.Add(frame);
            }

            // Add files
            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                var fileIcon = GetFileIcon(fileName);
                var frame = CreateFileItem(fileIcon, fileName, file, isDirectory: false);
                FileListContainer.Children.Add(frame);
            }

            // Both sequences are deferred OrderBy queries, so Count() enumerates the directory
            // again. The count can differ from what was listed if the folder changed meanwhile.
            UpdateStatus($"{directories.Count()} folders, {files.Count()} files");
        }
        catch (Exception ex)
        {
            UpdateStatus($"Error loading directory: {ex.Message}");
            Android.Util.Log.Error(TAG, $"LoadDirectory error: {ex}");
        }
    }

    private Frame CreateFileItem(string icon, string name, string fullPath, bool isDirectory)
    {
        var frame = new Frame
        {
            BackgroundColor = Color.FromArgb("#2D2D30"),
            Padding = 10,
            CornerRadius = 5,
            HasShadow = false
        };

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };

        // Icon
        var iconLabel = new Label
        {
            Text = icon,
            FontSize = 24,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };

        // Name
        var nameLabel = new Label
        {
            Text = name,
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.MiddleTruncation
        };

        // Three-dots menu button
        var menuButton = new Button
        {
            Text = "⋮",
            BackgroundColor = Color.FromArgb("#555555"),
            TextColor = Colors.White,
            WidthRequest = 40,
            FontSize = 20
        };

        grid.Children.Add(iconLabel);
        Grid.SetColumn(iconLabel, 0);
        
        grid.Children.Add(nameLabel);
        Grid.SetColumn(nameLabel, 1);
        
        grid.Children.Add(menuButton);
        Grid.SetColumn(menuButton, 2);

        frame.Content = grid;

        // Tap gesture
        var tapGesture = new TapGestureRecognizer();
        tapGesture.Tapped += (s, e) =>
        {
            if (isDirectory)
            {
                LoadDirectory(fullPath);
            }
            else
            {
                _selectedFilePath = fullPath;
                UpdateStatus($"Selected: {name}");
            }
        };
        frame.GestureRecognizers.Add(tapGesture);

        // Menu button click
        menuButton.Clicked += (s, e) =>
        {
            ShowContextMenu(fullPath, name, isDirectory);
        };

        return frame;
    }

    private async void ShowContextMenu(string filePath, string fileName, bool isDirectory)
    {
        try
        {
            var actions = new List<string>();

            if (isDirectory)
            {
                actions.Add("📂 Open");
                actions.Add("📋 Copy Path");
                actions.Add("🗑\uFE0F Delete Folder");
            }
            else
            {
                // Extension matching is case-insensitive via lowercasing, so "GAME.NSZ" gets the
                // same actions as "game.nsz".
                var ext = Path.GetExtension(fileName).ToLower();
                
                // Archive actions
                if (ext == ".zip") actions.Add("📦 Unzip Here");
                if (ext == ".rar") actions.Add("📦 Unrar Here");
                if (ext == ".nsz") actions.Add("🔓 Decompress NSZ");
                
                // File actions
                if (ext == ".nsp" || ext == ".nsz" || ext == ".xci")
                {
                    actions.Add("🔧 Open in LibHac");
                    actions.Add("✏\uFE0F Rename from Metadata");
                }
                
                actions.Add("📋 Copy Path");
                actions.Add("📂 Copy to...");
                actions.Add("📂 Move to...");
                actions.Add("🗑\uFE0F Delete File");
            }

            actions.Add("❌ Cancel");

            var action = await DisplayActionSheet(fileName, null, "Cancel", actions.ToArray());

            // Both labels are tested because the sheet's own cancel button returns "Cancel", while
            // the list also carries the "❌ Cancel" entry. A dismissed sheet returns null.
            if (action == null || action == "❌ Cancel" || action == "Cancel")
                return;

            _selectedFilePath = filePath;

            // Dispatch matches on substrings of the labels, so order matters. "Copy Path" must be
            // tested before "Copy to", and "Delete" covers both the file and the folder delete
            // labels. Renaming a label in the actions list must keep these substrings intact.
            if (action.Contains("Unzip"))
                await UnzipFile(filePath);
            else if (action.Contains("Unrar"))
                await UnrarFile(filePath);
            else if (action.Contains("Decompress NSZ"))
                await DecompressNsz(filePath);
            else if (action.Contains("LibHac"))
                await Shell.Current.GoToAsync($"{nameof(LibHacPage)}?file={Uri.EscapeDataString(filePath)}");
            else if (action.Contains("Rename from Metadata"))
                await RenameFromMetadata(filePath);
            else if (action.Contains("Copy Path"))
                await CopyPathToClipboard(filePath);
            else if (action.Contains("Copy to"))
                await CopyFileTo(filePath, fileName);
            else if (action.Contains("Move to"))
                await MoveFileTo(filePath, fileName);
            else if (action.Contains("Delete"))
                await DeleteItem(filePath, isDirectory);
            else if (action.Contains("Open") && isDirectory)
                LoadDirectory(filePath);
        }
        catch (Exception ex)
        {
            UpdateStatus($"Error: {ex.Message}");
            Android.Util.Log.Error(TAG, $"ShowContextMenu error: {ex}");
        }
    }

    private async Task UnzipFile(string zipPath)
    {
        await SwitchToolkit.Services.NagService.ShowNagBeforeAction(this, "Unzip");
        try
        {
            UpdateStatus($"📦 Unzipping: {Path.GetFileName(zipPath)}");
            // The output folder is the archive name without its extension, placed beside the
            // archive. For example, "/d/pack.zip" extracts into "/d/pack".
            var extractDir = Path.Combine(Path.GetDirectoryName(zipPath)!, 
                Path.GetFileNameWithoutExtension(zipPath));

            await Task.Run(() =>
            {
                using var archive = ZipFile.OpenRead(zipPath);
                var totalEntries = archive.Entries.Count;
                var extracted = 0;

                Directory.CreateDirectory(extractDir);

                foreach (var entry in archive.Entries)
                {
                    extracted++;
                    // ZipArchive lists folders as entries whose name ends in "/". They still count
                    // toward totalEntries and advance extracted, so the final status line can be
                    // skipped when the last entry is a folder.
                    if (!entry.FullName.EndsWith("/")) // It's a file
                    {
                        var destPath = GetEntryDestination(extractDir, entry.FullName);
                        var destDir = Path.GetDirectoryName(destPath);
                        
                        if (!string.IsNullOrEmpty(destDir))
                            Directory.CreateDirectory(destDir);

                        entry.ExtractToFile(destPath, overwrite: true);
                    
                        // Progress is posted only every 10th item and on the last one, which
                        // limits main-thread dispatches on archives with thousands of entries.
                        if (extracted % 10 == 0 || extracted == totalEntries)
                        {
                            // Integer percent computed from the running count. For example, 25 of
                            // 40 entries gives 2500 / 40 = 62%. totalEntries cannot be zero here
                            // because the loop body only runs when an entry exists.
                            var progress = (extracted * 100) / totalEntries;
                            // This runs on a thread-pool thread, so UI updates are marshalled.
                            // UpdateStatus marshals again, which is harmless. The count is copied
                            // first, since the loop goes on changing extracted.
                            var done = extracted;
                            MainThread.BeginInvokeOnMainThread(() =>
                                UpdateStatus($"⏳ Unzipping: {done}/{totalEntries} ({progress}%)"));
                        }
                    }
                }
            });

            UpdateStatus($"✅ Extracted to: {Path.GetFileName(extractDir)}");
            await DisplayAlert("Success", $"Extracted to:\n{extractDir}", "OK");
            LoadDirectory(_currentPath);
        }
        catch (Exception ex)
        {
            UpdateStatus($"❌ Unzip failed: {ex.Message}");
            await DisplayAlert("Error", $"Failed to unzip: {ex.Message}", "OK");
        }
    }

    private async Task UnrarFile(string rarPath)
    {
        await SwitchToolkit.Services.NagService.ShowNagBeforeAction(this, "Unrar");
        try
        {
            UpdateStatus($"📦 Unrarring: {Path.GetFileName(rarPath)}");
            var extractDir = Path.Combine(Path.GetDirectoryName(rarPath)!, 
                Path.GetFileNameWithoutExtension(rarPath));

            Directory.CreateDirectory(extractDir);

            await Task.Run(() =>
            {
                using var archive = RarArchive.Open(rarPath);
                // Folder entries are filtered out before counting, so unlike the zip path, the RAR
                // progress total reflects files only and the last file always reports 100%.
                var files = archive.Entries
                    .Where(e => !e.IsDirectory)
                    .ToList();
                var totalFiles = files.Count;
                var extracted = 0;

                foreach (var entry in files)
                {
                    extracted++;
                    // RAR entry keys are passed through the same containment check as zip names,
                    // and Key is assumed non-null for file entries.
                    var destPath = GetEntryDestination(extractDir, entry.Key!);
                    var destDir = Path.GetDirectoryName(destPath);
                    
                    if (!string.IsNullOrEmpty(destDir))
                        Directory.CreateDirectory(destDir);

                    using var stream = entry.OpenEntryStream();
                    // File.Create truncates any existing file, so re-extracting into the same
                    // folder overwrites earlier output, matching overwrite: true in the zip path.
                    using var fs = File.Create(destPath);
                    stream.CopyTo(fs);
                    
                    if (extracted % 10 == 0 || extracted == totalFiles)
                    {
                        var progress = (extracted * 100) / totalFiles;
                        var done = extracted;
                        MainThread.BeginInvokeOnMainThread(() =>
                            UpdateStatus($"⏳ Unrarring: {done}/{totalFiles} ({progress}%)"));
                    }
                }
            });

            UpdateStatus($"✅ Extracted to: {Path.GetFileName(extractDir)}");
            await DisplayAlert("Success", $"Extracted to:\n{extractDir}", "OK");
            LoadDirectory(_currentPath);
        }
        catch (Exception ex)
        {
            UpdateStatus($"❌ Unrar failed: {ex.Message}");
            await DisplayAlert("Error", $"Failed to unrar: {ex.Message}", "OK");
        }
    }

    private async Task DecompressNsz(string nszPath)
    {
        await SwitchToolkit.Services.NagService.ShowNagBeforeAction(this, "Decompress NSZ");
        try
        {
            UpdateStatus("🔓 Decompressing NSZ...");

            // ChangeExtension swaps only the last extension. For example, "game.nsz" becomes
            // "game.nsp" in the same folder.
            var outputPath = Path.ChangeExtension(nszPath, ".nsp");

            await Task.Run(() =>
            {
                // The status callback is invoked from the worker thread, so each message is posted
                // to the main thread before touching the label.
                var svc = new SwitchToolkit.Services.NszService(status => 
                    MainThread.BeginInvokeOnMainThread(() => UpdateStatus(status)));
                svc.DecompressNszToNsp(nszPath, outputPath);
            });

            UpdateStatus($"✅ Decompressed to: {Path.GetFileName(outputPath)}");
            await DisplayAlert("Success", $"Decompressed to:\n{outputPath}", "OK");
            LoadDirectory(_currentPath);
        }
        catch (Exception ex)
        {
            UpdateStatus($"❌ Decompress failed: {ex.Message}");
            await DisplayAlert("Error", $"Failed to decompress: {ex.Message}", "OK");
        }
    }

    private async Task CopyPathToClipboard(string path)
    {
        await Clipboard.SetTextAsync(path);
        UpdateStatus("📋 Copied path to clipboard");
    }

    private async Task CopyFileTo(string sourcePath, string fileName)
    {
        try
        {
            var targetFolder = await PickFolder();
            if (string.IsNullOrEmpty(targetFolder))
                return;

            var targetPath = Path.Combine(targetFolder, fileName);

            UpdateStatus("📂 Copying...");
            
            await Task.Run(() =>
            {
                // The copy overwrites any file of the same name in the destination. The list is
                // not reloaded because the source folder is unchanged.
                File.Copy(sourcePath, targetPath, overwrite: true);
            });

            UpdateStatus($"✅ Copied to: {targetFolder}");
            await DisplayAlert("Success", $"Copied to:\n{targetPath}", "OK");
        }
        catch (Exception ex)
        {
            UpdateStatus($"❌ Copy failed: {ex.Message}");
            await DisplayAlert("Error", $"Failed to copy: {ex.Message}", "OK");
        }
    }

    private async Task MoveFileTo(string sourcePath, string fileName)
    {
        try
        {
            var targetFolder = await PickFolder();
            if (string.IsNullOrEmpty(targetFolder))
                return;

            var targetPath = Path.Combine(targetFolder, fileName);

            UpdateStatus("📂 Moving...");
            
            await Task.Run(() =>
            {
                // Move has no overwrite flag, so an existing file at the target makes this throw,
                // and the error is reported by the catch.
                File.Move(sourcePath, targetPath);
            });

            UpdateStatus($"✅ Moved to: {targetFolder}");
            await DisplayAlert("Success", $"Moved to:\n{targetPath}", "OK");
            LoadDirectory(_currentPath);
        }
        catch (Exception ex)
        {
            UpdateStatus($"❌ Move failed: {ex.Message}");
            await DisplayAlert("Error", $"Failed to move: {ex.Message}", "OK");
        }
    }

    private async Task DeleteItem(string path, bool isDirectory)
    {
        try
        {
            var confirm = await DisplayAlert("Confirm Delete",
                $"Are you sure you want to delete:\n{Path.GetFileName(path)}?",
                "Delete", "Cancel");

            if (!confirm) return;

            UpdateStatus("🗑\uFE0F Deleting...");

            await Task.Run(() =>
            {
                if (isDirectory)
                    Directory.Delete(path, recursive: true);
                else
                    File.Delete(path);
            });

            UpdateStatus("✅ Deleted");
            LoadDirectory(_currentPath);
        }
        catch (Exception ex)
        {
            UpdateStatus($"❌ Delete failed: {ex.Message}");
            await DisplayAlert("Error", $"Failed to delete: {ex.Message}", "OK");
        }
    }

    private async Task<string?> PickFolder()
    {
        var options = new[] { "Downloads", "Library", "Current Folder", "Browse..." };
        var choice = await DisplayActionSheet("Select Destination", "Cancel", null, options);
        
        switch (choice)
        {
            case "Downloads":
                return Android.OS.Environment
                    .GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads)?.AbsolutePath 
                    ?? "/sdcard/Download";
            case "Library":
                // Throws if external storage is unavailable, because ExternalStorageDirectory is
                // dereferenced without a null check.
                return Path.Combine(Android.OS.Environment.ExternalStorageDirectory!.AbsolutePath, "SwitchToolkit", "Library");
            case "Current Folder":
                return _currentPath;
            case "Browse...":
                // Returns the typed text as-is. A cancelled prompt returns null, and callers treat
                // null or empty as "do nothing".
                return await DisplayPromptAsync("Enter Path", 
                    "Enter destination folder path:", 
                    "OK", "Cancel", 
                    initialValue: _currentPath);
            default:
                return null;
        }
    }

    private string GetFileIcon(string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLower();
        return ext switch
        {
            ".nsp" => "🎮",
            ".nsz" => "🎮",
            ".xci" => "🎮",
            ".nca" => "📦",
            ".zip" => "📦",
            ".rar" => "📦",
            ".7z" => "📦",
            ".jpg" or ".png" or ".gif" or ".jpeg" => "🖼\uFE0F",
            ".txt" or ".log" => "📝",
            ".xml" or ".json" => "📄",
            _ => "📄"
        };
    }

    private void UpdateStatus(string message)
    {
        // Every status update is posted to the main thread, so this may be called from worker
        // threads. Messages appear in posting order.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            StatusLabel.Text = message;
            Android.Util.Log.Debug(TAG, message);
        });
    }

    // Navigation buttons
    private void OnBrowseClicked(object sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            var path = await DisplayPromptAsync("Browse", "Enter folder path:", 
                "OK", "Cancel", initialValue: _currentPath);
            if (!string.IsNullOrEmpty(path))
                LoadDirectory(path);
        });
    }

    private void OnUpClicked(object sender, EventArgs e)
    {
        try
        {
            // GetParent returns null at the root, so Up is a no-op there.
            var parent = Directory.GetParent(_currentPath)?.FullName;
            if (!string.IsNullOrEmpty(parent))
                LoadDirectory(parent);
        }
        catch (Exception ex)
        {
            UpdateStatus($"Cannot go up: {ex.Message}");
        }
    }

    private void OnGoToDownloadsClicked(object sender, EventArgs e)
    {
        var downloadsPath = Android.OS.Environment
            .GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads)?.AbsolutePath;
        LoadDirectory(downloadsPath ?? "/sdcard/Download");
    }

    private void OnGoToLibraryClicked(object sender, EventArgs e)
    {
        try
        {
            var libraryPath = _libraryService.GetLibraryPath();
            
            if (string.IsNullOrEmpty(libraryPath))
            {
                UpdateStatus("⚠\uFE0F Library path not set. Please set it in Settings.");
                // DisplayAlert is not awaited here because this handler is synchronous. The alert
                // shows while the method returns.
                DisplayAlert("Library Not Set", "No library path has been configured. Please set it in Settings.", "OK");
                return;
            }

            // Create library directory if it doesn't exist
            if (!Directory.Exists(libraryPath))
            {
                try
                {
                    Directory.CreateDirectory(libraryPath);
                    Android.Util.Log.Info(TAG, $"Created library directory: {libraryPath}");
                }
                catch (Exception ex)
                {
                    Android.Util.Log.Error(TAG, $"Failed to create library directory: {ex.Message}");
                    UpdateStatus($"❌ Could not create library directory");
                    DisplayAlert("Error", $"Could not create library directory at:\n{libraryPath}\n\n{ex.Message}", "OK");
                    return;
                }
            }

            Android.Util.Log.Info(TAG, $"Navigating to library: {libraryPath}");
            LoadDirectory(libraryPath);
        }
        catch (Exception ex)
        {
            Android.Util.Log.Error(TAG, $"OnGoToLibraryClicked error: {ex.Message}");
            UpdateStatus($"❌ Error: {ex.Message}");
        }
    }

    private async void OnNewFolderClicked(object sender, EventArgs e)
    {
        try
        {
            var folderName = await DisplayPromptAsync("New Folder",
                "Enter folder name:",
                "OK", "Cancel", initialValue: "");

            if (string.IsNullOrWhiteSpace(folderName))
                return;

            var newFolderPath = Path.Combine(_currentPath, folderName);
            // CreateDirectory succeeds silently if the folder already exists. A name containing
            // separators creates nested folders under the current path.
            Directory.CreateDirectory(newFolderPath);

            UpdateStatus($"✅ Created folder: {folderName}");
            LoadDirectory(_currentPath);
        }
        catch (Exception ex)
        {
            UpdateStatus($"❌ Failed to create folder: {ex.Message}");
            await DisplayAlert("Error", $"Failed to create folder: {ex.Message}", "OK");
        }
    }

    private async Task RenameFromMetadata(string filePath)
    {
        try
        {
            UpdateStatus("📖 Reading file metadata...");
            
            // A fresh service is built here from the global key set and horizon, unlike the
            // constructor, which falls back to a new Horizon when the global one is null.
            var metadataService = new SwitchToolkit.Services.MetadataService(
                App.GlobalKeySet, 
                App.GlobalHorizon);
            
            var metadata = await metadataService.ExtractMetadata(filePath);
            
            if (string.IsNullOrEmpty(metadata.TitleName) || string.IsNullOrEmpty(metadata.TitleId))
            {
                await DisplayAlert("Error", "Could not extract metadata from file. Make sure prod.keys are configured in Settings.", "OK");
                UpdateStatus("❌ Failed to extract metadata");
                return;
            }

            // Build new filename: {TitleName}[{TitleId}][v{Version}].{extension}
            var sanitizedName = SanitizeFileName(metadata.TitleName);
            var titleId = metadata.TitleId.ToUpper();
            // A missing version is written as "0". For example, title "Foo" with ID "0100abc"
            // gives "Foo[0100ABC][v0].nsp".
            var version = metadata.Version ?? "0";
            var extension = Path.GetExtension(filePath);
            
            var newFileName = $"{sanitizedName}[{titleId}][v{version}]{extension}";
            var directory = Path.GetDirectoryName(filePath);
            var newFilePath = Path.Combine(directory!, newFileName);

            // Ordinal equality means a name that differs only in case from the generated one is
            // still treated as different and renamed.
            if (string.Equals(newFilePath, filePath, StringComparison.Ordinal))
            {
                UpdateStatus($"✅ Already named: {newFileName}");
                return;
            }

            // Check if target already exists. On case-insensitive shared storage a name that
            // differs only in case finds the file itself, which must not be deleted.
            if (File.Exists(newFilePath) && !string.Equals(newFilePath, filePath, StringComparison.OrdinalIgnoreCase))
            {
                var overwrite = await DisplayAlert("File Exists", 
                    $"A file with the name '{newFileName}' already exists. Overwrite?", 
                    "Yes", "No");
                if (!overwrite)
                {
                    UpdateStatus("❌ Rename cancelled");
                    return;
                }
                // The existing target is removed only after the user confirms overwrite, because
                // File.Move without an overwrite flag throws when the destination exists.
                File.Delete(newFilePath);
            }

            // Rename the file
            File.Move(filePath, newFilePath);
            
            UpdateStatus($"✅ Renamed to: {newFileName}");
            await DisplayAlert("Success", $"File renamed to:\n{newFileName}", "OK");
            LoadDirectory(_currentPath);
        }
        catch (Exception ex)
        {
            UpdateStatus($"❌ Failed to rename: {ex.Message}");
            await DisplayAlert("Error", $"Failed to rename file:\n{ex.Message}", "OK");
            Android.Util.Log.Error(TAG, $"RenameFromMetadata error: {ex}");
        }
    }

    private string SanitizeFileName(string fileName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Splitting on invalid characters with empty entries dropped collapses runs of them into a
        // single "_" and drops any at the ends. For example, "a//b" becomes "a_b".
        var sanitized = string.Join("_", fileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
        
        // Additional character sanitization
        sanitized = sanitized.Replace(":", " -")
                           .Replace("?", "")
                           .Replace("*", "")
                           .Replace("<", "")
                           .Replace(">", "")
                           .Replace("|", "")
                           .Replace("\"", "'")
                           .Trim();
        return sanitized;
    }

    /// <summary>
    /// Maps an archive entry name to a full path under extractDir and rejects any entry whose
    /// resolved path leaves that folder. An entry such as "../x.txt" or an absolute path resolves
    /// outside and throws IOException, which aborts the whole extraction with earlier entries
    /// already written.
    /// </summary>
    private static string GetEntryDestination(string extractDir, string entryName)
    {
        var baseDir = Path.GetFullPath(extractDir);
        // The trailing separator keeps the prefix test honest. Without it, a base of "/a/game"
        // would accept "/a/game2/file" because that string also starts with "/a/game".
        if (!Path.EndsInDirectorySeparator(baseDir))
            baseDir += Path.DirectorySeparatorChar;

        var destPath = Path.GetFullPath(Path.Combine(baseDir, entryName));
        // Ordinal comparison matches GetFullPath output byte for byte, so case variants of the
        // base are treated as outside rather than silently accepted.
        if (!destPath.StartsWith(baseDir, StringComparison.Ordinal))
            throw new IOException($"Archive entry is outside the target folder: {entryName}");

        return destPath;
    }
}
