/*
 * A MAUI page that takes an NSP, NCA or XCI file, either from the file picker or from the "file"
 * navigation parameter, and runs LibHac operations on it: extracting RomFS or ExeFS, listing the
 * NCAs in a package, or showing an NCA header. The chosen path is kept in _loadedFilePath. Each
 * button handler returns early until that path is set, then opens a fresh read-only LocalStorage
 * on it, which is disposed when the handler ends. OpenPartition and OpenNca decide from the
 * extension how to open the file. The page also serves as logger and progress reporter for both
 * services, so their messages reach the on-screen log or the Android debug log.
 */
using LibHac;
using LibHac.Common;
using LibHac.Common.Keys;
using LibHac.Fs;
using LibHac.Fs.Fsa;
using LibHac.FsSystem;
using LibHac.Tools.Fs;
using LibHac.Tools.FsSystem;
using LibHac.Tools.FsSystem.NcaUtils;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using SwitchToolkit.Services;

namespace SwitchToolkit;

[QueryProperty(nameof(FilePathParameter), "file")]
public partial class LibHacPage : ContentPage, NcaAnalysisService.ILogger, NcaExtractionService.ILogger, NcaExtractionService.IProgressReporter
{
    /// <summary>
    /// Null until LoadFileDirectly or OnLoadFileClicked sets it; every handler checks it before
    /// doing anything.
    /// </summary>
    private string? _loadedFilePath;

    /// <summary>
    /// Write-only navigation parameter that loads the file as soon as it is set; a null or empty
    /// value is ignored and keeps the current file.
    /// </summary>
    public string? FilePathParameter
    {
        set
        {
            if (!string.IsNullOrEmpty(value))
            {
                // URL decode
                var decodedPath = Uri.UnescapeDataString(value);
                // Unlike the picker path, no extension check is made here, so an unexpected
                // extension makes OpenNca treat the file as a bare NCA.
                LoadFileDirectly(decodedPath);
            }
        }
    }

    public LibHacPage()
    {
        InitializeComponent();
    }

    private void LoadFileDirectly(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                _loadedFilePath = filePath;
                LoadedFileLabel.Text = $"✅ {Path.GetFileName(filePath)}";
                LoadedFileLabel.TextColor = Colors.LightGreen;
                EnableOperationButtons(true);
                LogOutput($"📁 Loaded: {Path.GetFileName(filePath)}");
            }
            else
            {
                LogOutput($"❌ File not found: {filePath}");
            }
        }
        catch (Exception ex)
        {
            LogOutput($"❌ Error loading file: {ex.Message}");
        }
    }

    public void Log(string message) => LogOutput(message);

    /// <summary>
    /// Progress messages go only to the Android debug log, never to the on-screen log.
    /// </summary>
    public void UpdateProgress(string message) => Android.Util.Log.Debug("LibHacPage", message);

    /// <summary>
    /// The NSP's partition, or an XCI's secure partition; null for an NCA.
    /// </summary>
    private PartitionFileSystem? OpenPartition(IStorage storage)
    {
        // ToLower lets ".XCI" and ".NSP" match; any other extension, ".nca" included, returns
        // null. The ! relies on callers having returned early when no file is loaded.
        var extension = Path.GetExtension(_loadedFilePath)!.ToLower();
        if (extension == ".xci")
            return new Xci(App.GlobalKeySet, storage).OpenPartition(XciPartitionType.Secure);
        if (extension != ".nsp")
            return null;
        var pfs = new PartitionFileSystem();
        // ThrowIfFailure turns a failed LibHac result into an exception, which the calling
        // handler's catch reports.
        pfs.Initialize(storage).ThrowIfFailure();
        return pfs;
    }

    /// <summary>
    /// The loaded NCA, or the Program NCA of the loaded NSP or XCI.
    /// </summary>
    private Nca OpenNca(IStorage storage)
    {
        var partition = OpenPartition(storage);
        if (partition == null)
            return new Nca(App.GlobalKeySet, storage);

        // Returns the first NCA, in enumeration order, whose header says Program, so if there are
        // several Program NCAs only one is used.
        foreach (var entry in partition.EnumerateEntries("/", "*.nca"))
        {
            // The file is released into the storage that the returned Nca reads from, so it has to
            // outlive this loop.
            var ncaFile = new UniqueRef<IFile>();
            partition.OpenFile(ref ncaFile.Ref, entry.FullPath.ToU8Span(), OpenMode.Read).ThrowIfFailure();
            var nca = new Nca(App.GlobalKeySet, ncaFile.Release().AsStorage());
            if (nca.Header.ContentType == NcaContentType.Program)
                return nca;
        }
        // Reached when the partition has no .nca entries or none of type Program, for example a
        // package holding only Meta and Control NCAs.
        throw new InvalidDataException("No Program NCA found");
    }

    /// <summary>
    /// A folder beside the loaded file, named after it and the section: "game.nsp" gives "game_romfs".
    /// </summary>
    private string OutputFolder(string section) =>
        Path.Combine(Path.GetDirectoryName(_loadedFilePath)!, $"{Path.GetFileNameWithoutExtension(_loadedFilePath)}_{section}");

    private void LogResult(SwitchToolkit.Models.OperationResult result) =>
        LogOutput(result.Success ? $"✅ {result.Message}" : $"❌ {result.Message}");

    private void LogOutput(string message)
    {
        // The text append is queued onto the UI thread, so callers running off it can still log;
        // the debug log line is written immediately.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            OutputLog.Text += message + "\n";
        });
        Android.Util.Log.Debug("LibHacPage", message);
    }

    private void EnableOperationButtons(bool enabled)
    {
        ExtractRomFsBtn.IsEnabled = enabled;
        ExtractExeFsBtn.IsEnabled = enabled;
        ListNcasBtn.IsEnabled = enabled;
        ViewHeaderBtn.IsEnabled = enabled;
    }

    private async void OnLoadFileClicked(object sender, EventArgs e)
    {
        try
        {
            var result = await FilePicker.PickAsync(new PickOptions
            {
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.Android, new[] { "application/octet-stream", "*/*" } }
                }),
                PickerTitle = "Select NSP/NCA/XCI File"
            });

            // Null means the user cancelled the picker.
            if (result == null)
                return;

            var extension = Path.GetExtension(result.FullPath).ToLower();
            // The picker accepts any file type, so this extension check is the only filter on what
            // gets loaded.
            if (extension != ".nsp" && extension != ".nca" && extension != ".xci")
            {
                await DisplayAlert("Error", "Please select an NSP, NCA, or XCI file", "OK");
                return;
            }

            _loadedFilePath = result.FullPath;
            LoadedFileLabel.Text = $"✓ {Path.GetFileName(result.FullPath)}";
            LoadedFileLabel.TextColor = Colors.Green;

            // Clears output from any earlier file before writing the new file's details.
            OutputLog.Text = "";
            LogOutput($"📁 Loaded: {Path.GetFileName(result.FullPath)}");
            LogOutput($"Type: {extension.ToUpper()}");
            LogOutput($"Path: {result.FullPath}");
            LogOutput("=================================");
            LogOutput("Select an operation above");

            // Enable operation buttons
            EnableOperationButtons(true);
        }
        catch (Exception ex)
        {
            LogOutput($"❌ Error loading file: {ex.Message}");
            await DisplayAlert("Error", $"Failed to load file: {ex.Message}", "OK");
        }
    }

    private async void OnExtractRomFsClicked(object sender, EventArgs e)
    {
        // Nothing to do until a file has been loaded.
        if (string.IsNullOrEmpty(_loadedFilePath))
            return;

        try
        {
            OutputLog.Text = "";
            LogOutput("🔄 Extracting RomFS from loaded file...");
            // The Nca from OpenNca reads through this storage, so the storage stays open until the
            // awaited extraction has finished and the handler exits.
            using var storage = new LocalStorage(_loadedFilePath, FileAccess.Read);
            var service = new NcaExtractionService(this, this);
            // OpenNca runs before extraction starts and may throw, for example "No Program NCA
            // found", which the catch below logs and shows in an alert.
            LogResult(await service.ExtractRomFsAsync(OpenNca(storage), OutputFolder("romfs")));
        }
        catch (Exception ex)
        {
            LogOutput($"❌ Error: {ex.Message}");
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }

    private async void OnExtractExeFsClicked(object sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(_loadedFilePath))
            return;

        try
        {
            OutputLog.Text = "";
            LogOutput("🔄 Extracting ExeFS from loaded file...");
            using var storage = new LocalStorage(_loadedFilePath, FileAccess.Read);
            var service = new NcaExtractionService(this, this);
            // Same path as RomFS with the "exefs" suffix: for "game.xci" the output goes to
            // "game_exefs" beside it.
            LogResult(await service.ExtractExeFsAsync(OpenNca(storage), OutputFolder("exefs")));
        }
        catch (Exception ex)
        {
            LogOutput($"❌ Error: {ex.Message}");
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }

    private async void OnListNcasClicked(object sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(_loadedFilePath))
            return;

        try
        {
            OutputLog.Text = "";
            LogOutput("🔄 Listing NCAs in loaded file...");
            using var storage = new LocalStorage(_loadedFilePath, FileAccess.Read);
            // Listing needs an NSP or XCI container; for a bare NCA OpenPartition gives null, and
            // the handler stops after logging.
            var partition = OpenPartition(storage);
            if (partition == null)
            {
                LogOutput("❌ Not an NSP or XCI file");
                return;
            }
            var result = await new NcaAnalysisService(this).ListNcaFilesAsync(partition);
            // A null Data list prints nothing beyond the service's own log messages.
            foreach (var nca in result.Data ?? new List<string>())
                LogOutput($"  {nca}");
        }
        catch (Exception ex)
        {
            LogOutput($"❌ Error: {ex.Message}");
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }

    private async void OnViewHeaderClicked(object sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(_loadedFilePath))
            return;

        try
        {
            OutputLog.Text = "";
            LogOutput("🔄 Reading NCA header from loaded file...");
            using var storage = new LocalStorage(_loadedFilePath, FileAccess.Read);
            // The service reports the header through Log; the returned result is not used here.
            await new NcaAnalysisService(this).GetNcaHeaderInfoAsync(OpenNca(storage));
        }
        catch (Exception ex)
        {
            LogOutput($"❌ Error: {ex.Message}");
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }
}
