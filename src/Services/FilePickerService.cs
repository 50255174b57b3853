/*
 * Lets the user choose one file, several files or a folder, and returns file-system paths instead
 * of content URIs. The single-file and folder pickers start Android document activities with
 * StartActivityForResult. Each then waits on a TaskCompletionSource that only the OnResult method
 * of its callback object completes. That callback is published through a static CurrentCallback
 * field, which holds one pending pick per kind. The multi-file picker uses the MAUI FilePicker
 * instead. Content URIs become paths by splitting the storage document ID at its colon into a
 * volume name and a relative path.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Util;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AndroidUri = Android.Net.Uri;

namespace SwitchToolkit.Services;

public class FilePickerService
{
    public async Task<string?> PickNspFileAsync()
    {
        try
        {
            var intent = new Intent(Intent.ActionOpenDocument);
            intent.AddCategory(Intent.CategoryOpenable);
            intent.SetType("*/*");
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            
            // The current activity is needed to start the picker, and again later for the
            // ContentResolver check during URI conversion.
            var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            if (activity == null)
            {
                Android.Util.Log.Error("FilePickerService", "Current activity is null");
                return null;
            }

            var tcs = new TaskCompletionSource<Android.Net.Uri?>();
            var callback = new FilePickerCallback(tcs);
            // The callback is published before the activity starts, so it can be found through the
            // static field by the time a result arrives.
            FilePickerCallback.CurrentCallback = callback;
            
            // NspRequestCode separates this pick's result from the folder pick, which uses
            // FolderPickerCallback.RequestCode.
            activity.StartActivityForResult(intent, FilePickerCallback.NspRequestCode);
            
            // Completes only when OnResult is called on this callback. A cancelled or failed pick
            // yields null, and the method returns null.
            var result = await tcs.Task;
            
            if (result == null) return null;
            
            // Conversion returns null for URIs it cannot map, so callers get null both for a
            // cancelled pick and for one that cannot be resolved.
            var path = GetRealPathFromUri(result, activity);
            Android.Util.Log.Info("FilePickerService", "Selected file: " + path);
            return path;
        }
        catch (Exception ex)
        {
            Android.Util.Log.Error("FilePickerService", "File picker error: " + ex.Message);
            return null;
        }
    }
    
    public class FilePickerCallback
    {
        public const int NspRequestCode = 42070;
        /// <summary>
        /// This is a single static slot, so only one single-file pick can be awaited at a time. A
        /// second pick overwrites it, and the first task can no longer be reached through it.
        /// </summary>
        public static FilePickerCallback? CurrentCallback;
        private readonly TaskCompletionSource<Android.Net.Uri?> _tcs;
        
        public FilePickerCallback(TaskCompletionSource<Android.Net.Uri?> tcs)
        {
            _tcs = tcs;
        }
        
        public void OnResult(int resultCode, Intent? data)
        {
            try
            {
                // Anything other than Result.Ok with a data URI, including the user cancelling,
                // completes the task with null rather than with an exception.
                if (resultCode == (int)Result.Ok && data?.Data != null)
                {
                    _tcs.SetResult(data.Data);
                }
                else
                {
                    _tcs.SetResult(null);
                }
            }
            catch (Exception ex)
            {
                Android.Util.Log.Error("FilePickerService", "File picker callback error: " + ex.Message);
                _tcs.SetException(ex);
            }
        }
    }
    
    public async Task<IEnumerable<string>> PickNspFilesAsync()
    {
        try
        {
            var customFileType = new Microsoft.Maui.Storage.FilePickerFileType(
                new Dictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>>
                {
                    { Microsoft.Maui.Devices.DevicePlatform.Android, new[] { "application/octet-stream", "*/*" } }
                });

            var options = new PickOptions
            {
                FileTypes = customFileType,
                PickerTitle = "Select NSP/NSZ files"
            };

            var result = await FilePicker.Default.PickMultipleAsync(options);
            // A null selection becomes an empty sequence. The projection to FullPath is lazy and
            // runs when the caller enumerates it.
            return result?.Select(r => r.FullPath) ?? Enumerable.Empty<string>();
        }
        catch (Exception ex)
        {
            // Errors also come back as an empty sequence, so callers cannot tell a failure from an
            // empty selection.
            Android.Util.Log.Error("FilePickerService", "File picker error: " + ex.Message);
            return Enumerable.Empty<string>();
        }
    }

    public async Task<string?> PickFolderAsync()
    {
        try
        {
            var tcs = new TaskCompletionSource<string?>();
            // ACTION_OPEN_DOCUMENT_TREE asks for a whole directory. The persistable flag lets the
            // result handler keep the grant through TakePersistableUriPermission.
            var intent = new Intent(Intent.ActionOpenDocumentTree);
            intent.AddFlags(ActivityFlags.GrantReadUriPermission | 
                           ActivityFlags.GrantWriteUriPermission | 
                           ActivityFlags.GrantPersistableUriPermission);
            
            var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            if (activity == null)
            {
                Android.Util.Log.Error("FilePickerService", "Current activity is null");
                return null;
            }

            var callback = new FolderPickerCallback(tcs);
            activity.StartActivityForResult(intent, FolderPickerCallback.RequestCode);
            FolderPickerCallback.CurrentCallback = callback;
            
            // Resolves to the path built by GetPathFromUri, the raw URI string when no path can be
            // built, or null on cancel.
            return await tcs.Task;
        }
        catch (Exception ex)
        {
            Android.Util.Log.Error("FilePickerService", "Folder picker error: " + ex.Message);
            return null;
        }
    }

    public class FolderPickerCallback
    {
        /// <summary>
        /// Distinct from NspRequestCode so that results of the two kinds of pick can be told apart.
        /// </summary>
        public const int RequestCode = 42069;
        public static FolderPickerCallback? CurrentCallback;
        private readonly TaskCompletionSource<string?> _tcs;
        
        public FolderPickerCallback(TaskCompletionSource<string?> tcs)
        {
            _tcs = tcs;
        }
        
        public void OnResult(int resultCode, Intent? data)
        {
            try
            {
                if (resultCode == (int)Result.Ok && data?.Data != null)
                {
                    // Take persistable URI permission (important for Android 11+)
                    var activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
                    if (activity != null)
                    {
                        var flags = ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission;
                        // Taking the persistable grant keeps read and write access to the tree
                        // after the app restarts. If the ContentResolver is null, this step is
                        // skipped without notice.
                        activity.ContentResolver?.TakePersistableUriPermission(data.Data, flags);
                    }
                    
                    var uri = data.Data;
                    // The path is built after the grant is taken. A throw from either step reaches
                    // the catch, which faults the task instead of completing it.
                    var path = GetPathFromUri(uri);
                    _tcs.SetResult(path);
                }
                else
                {
                    _tcs.SetResult(null);
                }
            }
            catch (Exception ex)
            {
                Android.Util.Log.Error("FilePickerService", "Folder picker callback error: " + ex.Message);
                _tcs.SetException(ex);
            }
        }
        
        private string? GetPathFromUri(Android.Net.Uri uri)
        {
            try
            {
                // Log the raw URI for debugging
                var uriString = uri.ToString();
                Log.Info("FilePickerService", $"GetPathFromUri - Selected URI: {uriString}");
                
                // The URI format is like: content://com.android.externalstorage.documents/tree/primary%3AGame%20files
                // We need to extract "Game files" and the storage type "primary"
                
                if (uriString.Contains("/tree/"))
                {
                    // Extract the part after /tree/
                    var treeIndex = uriString.LastIndexOf("/tree/");
                    // Adding 6 skips the six characters of /tree/. For example, a URI ending in
                    // /tree/primary%3AGames%2FSwitch yields primary:Games/Switch after decoding,
                    // which maps to the external storage root plus Games/Switch. An ID such as
                    // 1234-ABCD:Roms maps to /storage/1234-ABCD/Roms.
                    var encodedPath = uriString.Substring(treeIndex + 6);
                    
                    Log.Info("FilePickerService", $"GetPathFromUri - Raw tree ID: {encodedPath}");
                    
                    // Decode URL-encoded characters
                    var decodedPath = WebUtility.UrlDecode(encodedPath);
                    Log.Info("FilePickerService", $"GetPathFromUri - Decoded tree ID: {decodedPath}");
                    
                    // The format is typically: primary:Folder Name or primary:Android/data/...
                    // Split by colon to get storage type and relative path
                    if (decodedPath.Contains(":"))
                    {
                        var parts = decodedPath.Split(':');
                        Log.Info("FilePickerService", $"GetPathFromUri - Split parts: [{string.Join(", ", parts)}]");
                        
                        // Once a colon is present, Split always yields at least two pieces because
                        // it keeps empty ones. An ID like primary: gives an empty relative path,
                        // which resolves to the storage root itself.
                        if (parts.Length > 1)
                        {
                            var storageType = parts[0]; // "primary" or external storage UUID
                            var relativePath = parts[1]; // The folder path
                            
                            // Construct full path
                            string? basePath = storageType == "primary" 
                                ? Android.OS.Environment.ExternalStorageDirectory?.AbsolutePath 
                                : $"/storage/{storageType}";
                            
                            // If the external storage directory is null, only the relative path
                            // remains, for example Games/Switch, which is not rooted.
                            var fullPath = System.IO.Path.Combine(basePath ?? "", relativePath);
                            
                            Log.Info("FilePickerService", $"GetPathFromUri - Storage type: {storageType}");
                            Log.Info("FilePickerService", $"GetPathFromUri - Storage path: {basePath}");
                            Log.Info("FilePickerService", $"GetPathFromUri - Relative path: {relativePath}");
                            Log.Info("FilePickerService", $"GetPathFromUri - Full resolved path: {fullPath}");
                            
                            // Verify the path exists
                            if (System.IO.Directory.Exists(fullPath))
                            {
                                Log.Info("FilePickerService", $"GetPathFromUri - Path verified, exists!");
                            }
                            else
                            {
                                Log.Warn("FilePickerService", $"GetPathFromUri - Path does NOT exist!");
                            }
                            
                            return fullPath;
                        }
                    }
                }
                
                // Fallback: return the URI as-is
                return uriString;
            }
            catch (Exception ex)
            {
                Log.Error("FilePickerService", $"Path conversion error: {ex.Message}");
                return uri.ToString();
            }
        }
    }
    
    private static string? GetRealPathFromUri(AndroidUri uri, Activity activity)
    {
        try
        {
            var uriString = uri.ToString();
            Log.Info("FilePickerService", "Converting URI: " + uriString);
            
            if (uriString.StartsWith("content://"))
            {
                // Document IDs are only read from KitKat onward, so on older versions a content
                // URI falls through to null.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
                {
                    if (activity.ContentResolver != null)
                    {
                        // GetDocumentId throws for URIs that are not document URIs, and the catch
                        // turns that into null.
                        var documentId = DocumentsContract.GetDocumentId(uri);
                        Log.Info("FilePickerService", "Document ID: " + documentId);
                        
                        if (documentId != null && documentId.Contains(":"))
                        {
                            var parts = documentId.Split(':');
                            var storageType = parts[0];
                            var relativePath = parts.Length > 1 ? parts[1] : "";
                            
                            // Simple path resolution for common cases
                            if (storageType == "primary")
                            {
                                // For primary:Download/game.nsp the result is the external storage
                                // root joined with Download/game.nsp, using /storage/emulated/0
                                // when the root is unavailable.
                                var path = System.IO.Path.Combine(
                                    Android.OS.Environment.ExternalStorageDirectory?.AbsolutePath ?? "/storage/emulated/0",
                                    relativePath);
                                Log.Info("FilePickerService", "Resolved path: " + path);
                                return path;
                            }
                            else
                            {
                                // For other storage types, try common SD card path
                                var sdCardPath = "/storage/" + storageType + "/" + relativePath;
                                // A path on a non-primary volume is returned only when a file
                                // exists there. Otherwise control falls through to the final null.
                                if (System.IO.File.Exists(sdCardPath))
                                {
                                    Log.Info("FilePickerService", "Resolved path: " + sdCardPath);
                                    return sdCardPath;
                                }
                            }
                        }
                    }
                }
            }
            else if (uriString.StartsWith("file://"))
            {
                return uriString.Substring(7);
            }
            
            // Return null if we can't resolve - this will make the app show an error rather than crash
            return null;
        }
        catch (Exception ex)
        {
            Log.Error("FilePickerService", "Error converting URI: " + ex.Message);
            return null;
        }
    }
}
