/*
 * Lets the user pick a base NSP, an update NSP and any number of DLC NSPs. It builds an output
 * filename from them and runs NspMergeService on a background task, which writes the merged file
 * into the public Downloads folder. The three picker handlers fill the shared path fields, and
 * UpdateMergeButtonState enables merging only once both base and update are set. OnMergeClicked
 * validates the name, asks before overwriting, disables the pickers and awaits the merge. After a
 * success it either returns to the previous page or clears every field for another merge. Progress
 * text from both the page and the service goes through LogOutput.
 */
using Android.Net;
using Android.OS;
using SwitchToolkit.Models;
using SwitchToolkit.Services;

namespace SwitchToolkit
{
    public partial class MergeNspPage : ContentPage
    {
        /// <summary>
        /// Stays null until the base picker returns a file, and is reset to null when the user
        /// chooses to merge another; a merge cannot start without it.
        /// </summary>
        private string _baseFilePath;
        private string _updateFilePath;
        /// <summary>
        /// Holds DLC paths in pick order; adding does not check for duplicates, so a file picked
        /// twice appears twice and is passed twice to the merge.
        /// </summary>
        private List<string> _dlcPaths = new();

        public MergeNspPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This method is also handed to NspMergeService, whose work runs inside Task.Run, so the
        /// text append is posted to the main thread; the same line also goes to the Android debug
        /// log under the tag "MergeNspPage".
        /// </summary>
        private void LogOutput(string message)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                OutputLog.Text += message + "\n";
            });
            Android.Util.Log.Debug("MergeNspPage", message);
        }

        private void UpdateMergeButtonState()
        {
            // DLC files are optional, so only the base and update paths gate the merge button.
            MergeBtn.IsEnabled = !string.IsNullOrEmpty(_baseFilePath) && !string.IsNullOrEmpty(_updateFilePath);
        }

        private async void OnSelectBaseClicked(object sender, EventArgs e)
        {
            try
            {
                var result = await FilePicker.PickAsync(new PickOptions
                {
                    PickerTitle = "Select Base NSP File",
                    FileTypes = new FilePickerFileType(
                        new Dictionary<DevicePlatform, IEnumerable<string>>
                        {
                            { DevicePlatform.Android, new[] { "application/octet-stream", "*/*" } }
                        })
                });

                if (result != null)
                {
                    _baseFilePath = result.FullPath;
                    BaseFileLabel.Text = $"✓ {Path.GetFileName(result.FullPath)}";
                    BaseFileLabel.TextColor = Colors.Green;
                    LogOutput($"Base NSP selected: {Path.GetFileName(result.FullPath)}");

                    // Auto-generate default output filename
                    string baseNameNoPath = Path.GetFileNameWithoutExtension(result.FullPath);
                    // This replaces whatever the entry held, e.g. base "Game [v0].nsp" gives "Game
                    // [v0]_merged.nsp"; picking the base after the update therefore discards a
                    // version-adjusted name.
                    OutputFileNameEntry.Text = $"{baseNameNoPath}_merged.nsp";

                    UpdateMergeButtonState();
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", $"Failed to select file: {ex.Message}", "OK");
            }
        }

        private async void OnSelectUpdateClicked(object sender, EventArgs e)
        {
            try
            {
                var result = await FilePicker.PickAsync(new PickOptions
                {
                    PickerTitle = "Select Update NSP File",
                    FileTypes = new FilePickerFileType(
                        new Dictionary<DevicePlatform, IEnumerable<string>>
                        {
                            { DevicePlatform.Android, new[] { "application/octet-stream", "*/*" } }
                        })
                });

                if (result != null)
                {
                    _updateFilePath = result.FullPath;
                    UpdateFileLabel.Text = $"✓ {Path.GetFileName(result.FullPath)}";
                    UpdateFileLabel.TextColor = Colors.Green;
                    LogOutput($"Update NSP selected: {Path.GetFileName(result.FullPath)}");

                    // Update output filename to match update's version if possible
                    string updateNameNoPath = Path.GetFileNameWithoutExtension(result.FullPath);
                    // Only the first [vN] tag in the update's name is used, and only its digits
                    // are captured.
                    var versionMatch = System.Text.RegularExpressions.Regex.Match(updateNameNoPath, @"\[v(\d+)\]");
                    // When no base is picked yet, the entry is left alone; it will be overwritten
                    // once the base is picked.
                    if (versionMatch.Success && !string.IsNullOrEmpty(_baseFilePath))
                    {
                        // Extract base name from base file and update version from update file
                        string baseName = Path.GetFileNameWithoutExtension(_baseFilePath);
                        string updateVersion = versionMatch.Groups[1].Value;

                        // Replace version in base name with update's version
                        string newName = System.Text.RegularExpressions.Regex.Replace(
                            baseName,
                            @"\[v\d+\]",
                            $"[v{updateVersion}]");

                        // Every [vN] tag in the base name takes the update's number, e.g. base
                        // "Game [v0]" with update "Game [v65536]" yields "Game
                        // [v65536]_merged.nsp"; a base name without a tag is kept unchanged and
                        // only gets the suffix.
                        OutputFileNameEntry.Text = $"{newName}_merged.nsp";
                        LogOutput($"📝 Output version set to v{updateVersion}");
                    }

                    UpdateMergeButtonState();
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", $"Failed to select file: {ex.Message}", "OK");
            }
        }

        private async void OnAddDlcClicked(object sender, EventArgs e)
        {
            try
            {
                var result = await FilePicker.PickAsync(new PickOptions
                {
                    PickerTitle = "Select DLC NSP File",
                    FileTypes = new FilePickerFileType(
                        new Dictionary<DevicePlatform, IEnumerable<string>>
                        {
                            { DevicePlatform.Android, new[] { "application/octet-stream", "*/*" } }
                        })
                });

                if (result != null)
                {
                    _dlcPaths.Add(result.FullPath);
                    UpdateDlcList();
                    LogOutput($"DLC added: {Path.GetFileName(result.FullPath)}");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", $"Failed to select file: {ex.Message}", "OK");
            }
        }

        private void UpdateDlcList()
        {
            // Clear also removes the placeholder label declared in XAML, so the empty case adds it
            // back and restyles it grey.
            if (_dlcPaths.Count == 0)
            {
                DlcListContainer.Clear();
                DlcListContainer.Add(DlcFilesLabel);
                DlcFilesLabel.Text = "No DLC files added";
                DlcFilesLabel.TextColor = Color.FromArgb("#999999");
            }
            else
            {
                // The list is rebuilt from scratch on every add or remove rather than patched.
                DlcListContainer.Clear();

                foreach (var dlcPath in _dlcPaths)
                {
                    var frame = new Frame
                    {
                        Padding = 5,
                        CornerRadius = 4,
                        BackgroundColor = Color.FromArgb("#F5F5F5"),
                        HasShadow = false
                    };

                    var grid = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitionCollection
                        {
                            new ColumnDefinition { Width = GridLength.Star },
                            new ColumnDefinition { Width = GridLength.Auto }
                        }
                    };

                    var label = new Label
                    {
                        Text = Path.GetFileName(dlcPath),
                        FontSize = 12,
                        VerticalOptions = LayoutOptions.Center
                    };

                    var removeBtn = new Button
                    {
                        Text = "✖",
                        FontSize = 12,
                        Padding = new Thickness(8, 4),
                        BackgroundColor = Colors.Red,
                        TextColor = Colors.White,
                        CornerRadius = 4
                    };
                    // The lambda captures this iteration's path, so each button removes the entry
                    // its row was drawn for.
                    removeBtn.Clicked += (s, e) => OnRemoveDlcClicked(dlcPath);

                    grid.Add(label, 0, 0);
                    grid.Add(removeBtn, 1, 0);

                    frame.Content = grid;
                    DlcListContainer.Add(frame);
                }
            }
        }

        private void OnRemoveDlcClicked(string dlcPath)
        {
            // List.Remove drops only the first matching entry, so with a duplicate pick one click
            // removes one copy and the rebuilt list shows one row fewer.
            _dlcPaths.Remove(dlcPath);
            UpdateDlcList();
            LogOutput($"DLC removed: {Path.GetFileName(dlcPath)}");
        }

        private async void OnMergeClicked(object sender, EventArgs e)
        {
            // The button is normally disabled without both paths, but the handler checks again
            // before doing any work.
            if (string.IsNullOrEmpty(_baseFilePath) || string.IsNullOrEmpty(_updateFilePath))
            {
                await DisplayAlert("Error", "Please select both base and update NSP files", "OK");
                return;
            }

            // Get user's custom filename
            string outputFileName = OutputFileNameEntry.Text?.Trim();
            // Trimming first means an entry of only spaces is rejected; a name such as "Game"
            // later becomes "Game.nsp", while "Game.NSP" is kept because the suffix check ignores
            // case.
            if (string.IsNullOrEmpty(outputFileName))
            {
                await DisplayAlert("Error", "Please enter an output filename", "OK");
                return;
            }

            // Ensure it ends with .nsp
            if (!outputFileName.EndsWith(".nsp", StringComparison.OrdinalIgnoreCase))
                outputFileName += ".nsp";

            // Save to the public Downloads directory
            string downloadsDir = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads)?.AbsolutePath;
            // GetExternalStoragePublicDirectory can yield null, and then the fixed
            // /sdcard/Download path is used instead.
            if (string.IsNullOrEmpty(downloadsDir))
                downloadsDir = "/sdcard/Download";

            string outputPath = Path.Combine(downloadsDir, outputFileName);

            LogOutput($"Output will be saved to: {outputPath}");

            // Check if file exists
            if (File.Exists(outputPath))
            {
                // DisplayAlert returns true for the accept button, so Cancel leaves without
                // touching the existing file.
                bool overwrite = await DisplayAlert(
                    "File Exists",
                    $"{outputFileName} already exists. Overwrite?",
                    "Overwrite",
                    "Cancel");

                if (!overwrite)
                    return;
            }

            // Show progress
            ProgressFrame.IsVisible = true;
            // The pickers are disabled because the background lambda reads _baseFilePath,
            // _updateFilePath and _dlcPaths directly while it runs.
            MergeBtn.IsEnabled = false;
            SelectBaseBtn.IsEnabled = false;
            SelectUpdateBtn.IsEnabled = false;
            AddDlcBtn.IsEnabled = false;

            LogOutput("=================================");
            LogOutput("Starting NSP merge...");
            LogOutput($"Base: {Path.GetFileName(_baseFilePath)}");
            LogOutput($"Update: {Path.GetFileName(_updateFilePath)}");
            if (_dlcPaths.Count > 0)
            {
                LogOutput($"DLC files: {_dlcPaths.Count}");
                foreach (var dlc in _dlcPaths)
                    LogOutput($"  - {Path.GetFileName(dlc)}");
            }
            LogOutput($"Output: {outputFileName}");
            LogOutput("=================================");

            // Perform merge in background
            var nspMergeService = new NspMergeService(LogOutput);
            // Exceptions from the service are turned into a failed OperationResult inside the
            // task, so the await itself does not throw, and the controls below are re-enabled
            // after both success and failure.
            var mergeResult = await Task.Run(() =>
            {
                try
                {
                    nspMergeService.MergeNspFiles(_baseFilePath, _updateFilePath, outputPath, _dlcPaths);
                    return OperationResult.Ok("Merge completed successfully", outputPath);
                }
                catch (Exception mergeEx)
                {
                    return OperationResult.Fail($"Merge failed: {mergeEx.Message}");
                }
            });

            // Hide progress
            ProgressFrame.IsVisible = false;
            MergeBtn.IsEnabled = true;
            SelectBaseBtn.IsEnabled = true;
            SelectUpdateBtn.IsEnabled = true;
            AddDlcBtn.IsEnabled = true;

            // On failure the selections are kept, so the user can retry without picking again.
            if (!mergeResult.Success)
            {
                LogOutput($"❌ Merge failed: {mergeResult.Message}");
                await DisplayAlert("Error", mergeResult.Message, "OK");
                return;
            }

            LogOutput("=================================");
            LogOutput("✅ Merge completed successfully!");
            LogOutput($"Output: {outputPath}");
            LogOutput("=================================");

            bool mergeAnother = await DisplayAlert(
                "Success",
                $"NSP merged successfully!\n\nSaved to:\n{outputPath}\n\nWould you like to merge another NSP?",
                "Yes",
                "No");

            if (!mergeAnother)
            {
                // ".." pops back to the page that navigated here.
                await Shell.Current.GoToAsync("..");
                return;
            }

            // Reset for another merge
            _baseFilePath = null;
            _updateFilePath = null;
            _dlcPaths.Clear();

            BaseFileLabel.Text = "No file selected";
            BaseFileLabel.TextColor = Color.FromArgb("#999999");
            UpdateFileLabel.Text = "No file selected";
            UpdateFileLabel.TextColor = Color.FromArgb("#999999");
            // With the DLC list emptied, this call restores the grey placeholder label.
            UpdateDlcList();
            OutputFileNameEntry.Text = "";

            UpdateMergeButtonState();
        }

        private async void OnCancelClicked(object sender, EventArgs e)
        {
            // Navigates back one level without starting a merge.
            await Shell.Current.GoToAsync("..");
        }
    }
}
