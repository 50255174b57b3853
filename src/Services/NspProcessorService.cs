/*
 * Reads an NSP's entries with LibHac to describe its contents or to open it for later use.
 * ProcessNspAsync runs ProcessNsp on a thread-pool task. ProcessNsp tries the plain partition file
 * system first and falls back to the SHA-256 variant over the same storage, then ProcessFileSystem
 * opens each entry to read its size and fills an NspInfo. OpenNsp uses the same fallback but keeps
 * the storage open and returns the file system to the caller, and ListFiles builds on it to return
 * only entry names. NspInfo holds the gathered data and formats it as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using LibHac.Common;
using LibHac.Tools.FsSystem;
using Microsoft.Maui.Storage;

namespace SwitchToolkit.Services
{
    public class NspProcessorService
    {
        private const string TAG = "NspProcessor";

        public NspProcessorService()
        {
        }

        public async Task<NspInfo> ProcessNspAsync(string nspPath)
        {
            return await Task.Run(() => ProcessNsp(nspPath));
        }

        /// <summary>
        /// Any exception, including a failure of the fallback below, is logged and rethrown as an
        /// InvalidOperationException that wraps the original.
        /// </summary>
        private NspInfo ProcessNsp(string nspPath)
        {
            Android.Util.Log.Info(TAG, $"Processing NSP: {nspPath}");

            try
            {
                // Open PartitionFileSystem; the file is closed once its entries are read
                using var storage = new LibHac.FsSystem.LocalStorage(nspPath, FileAccess.Read);
                var pfs = new LibHac.FsSystem.PartitionFileSystem();
                // Initialize reports failure through the returned Result instead of throwing,
                // which is what lets the fallback run.
                var result = pfs.Initialize(storage);

                if (result.IsFailure())
                {
                    // Try Sha256PartitionFileSystem (some NSPs use this)
                    var sha256Pfs = new LibHac.FsSystem.Sha256PartitionFileSystem();
                    // The second attempt reuses the same storage instance.
                    result = sha256Pfs.Initialize(storage);
                    
                    if (result.IsFailure())
                    {
                        throw new InvalidOperationException($"Failed to initialize NSP: {result}");
                    }
                    
                    // Process Sha256 PFS
                    return ProcessFileSystem(sha256Pfs, nspPath);
                }

                // Process regular PFS
                return ProcessFileSystem(pfs, nspPath);
            }
            catch (Exception ex)
            {
                Android.Util.Log.Error(TAG, $"Failed to process NSP: {ex.Message}");
                // A fallback failure is caught here as well, so its message ends up nested:
                // "Failed to process NSP file: Failed to initialize NSP: ...".
                throw new InvalidOperationException($"Failed to process NSP file: {ex.Message}", ex);
            }
        }

        private NspInfo ProcessFileSystem(LibHac.Fs.Fsa.IFileSystem fs, string nspPath)
        {
            // Size is the length of the NSP file on the host disk, not the sum of its entries.
            var nspInfo = new NspInfo
            {
                FilePath = nspPath,
                FileName = Path.GetFileName(nspPath),
                Size = new FileInfo(nspPath).Length
            };

            // Enumerate all entries in the NSP
            foreach (var entry in fs.EnumerateEntries())
            {
                using var fileRef = new LibHac.Common.UniqueRef<LibHac.Fs.Fsa.IFile>();
                // Each entry is opened only to query its size and is released when fileRef is
                // disposed at the end of the iteration.
                fs.OpenFile(ref fileRef.Ref, entry.FullPath.ToU8Span(), LibHac.Fs.OpenMode.Read).ThrowIfFailure();
                
                fileRef.Get.GetSize(out long fileSize).ThrowIfFailure();
                
                // An entry counts as an NCA purely by a case-insensitive ".nca" suffix.
                var fileName = entry.Name;
                nspInfo.Files.Add(new NspFileInfo
                {
                    Name = fileName,
                    Size = fileSize,
                    IsNca = fileName.EndsWith(".nca", StringComparison.OrdinalIgnoreCase)
                });

                Android.Util.Log.Debug(TAG, $"  File: {fileName} ({StorageMonitorService.FormatBytes(fileSize)})");
            }

            // Both counts are computed once from Files after the loop and do not follow later
            // changes to Files.
            nspInfo.FileCount = nspInfo.Files.Count;
            nspInfo.NcaCount = nspInfo.Files.Count(f => f.IsNca);

            Android.Util.Log.Info(TAG, $"NSP processed: {nspInfo.FileCount} files ({nspInfo.NcaCount} NCAs)");
            return nspInfo;
        }

        /// <summary>
        /// Returns null instead of throwing when neither format initializes or any exception
        /// occurs. On success the storage stays open so the returned file system can keep reading
        /// from it.
        /// </summary>
        public LibHac.Fs.Fsa.IFileSystem? OpenNsp(string nspPath)
        {
            try
            {
                var storage = new LibHac.FsSystem.LocalStorage(nspPath, FileAccess.Read);
                
                // Try PartitionFileSystem first
                var pfs = new LibHac.FsSystem.PartitionFileSystem();
                var result = pfs.Initialize(storage);
                
                if (result.IsSuccess())
                {
                    return pfs;
                }
                
                // Try Sha256PartitionFileSystem
                var sha256Pfs = new LibHac.FsSystem.Sha256PartitionFileSystem();
                result = sha256Pfs.Initialize(storage);
                
                if (result.IsSuccess())
                {
                    return sha256Pfs;
                }

                Android.Util.Log.Error(TAG, $"Failed to initialize NSP: {result}");
                storage.Dispose();
                return null;
            }
            catch (Exception ex)
            {
                Android.Util.Log.Error(TAG, $"Failed to open NSP: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns an empty list if the NSP cannot be opened; if enumeration throws partway, the
        /// names added before the failure are still returned.
        /// </summary>
        public List<string> ListFiles(string nspPath)
        {
            var files = new List<string>();
            
            try
            {
                var fs = OpenNsp(nspPath);
                if (fs == null) return files;

                foreach (var entry in fs.EnumerateEntries())
                {
                    files.Add(entry.Name);
                }
            }
            catch (Exception ex)
            {
                Android.Util.Log.Error(TAG, $"Failed to list NSP files: {ex.Message}");
            }

            return files;
        }
    }

    /// <summary>
    /// Data holder filled by ProcessFileSystem; FileCount and NcaCount are set there rather than
    /// derived from Files.
    /// </summary>
    public class NspInfo
    {
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public long Size { get; set; }
        public int FileCount { get; set; }
        public int NcaCount { get; set; }
        public List<NspFileInfo> Files { get; set; } = new();

        public string FormatForDisplay()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"File: {FileName}");
            sb.AppendLine($"Size: {StorageMonitorService.FormatBytes(Size)}");
            sb.AppendLine($"Total Files: {FileCount}");
            sb.AppendLine($"NCA Files: {NcaCount}");
            sb.AppendLine("\nContents:");
            
            foreach (var file in Files)
            {
                // Five spaces match the width of "[NCA]", so names line up whether or not the tag
                // is shown.
                var icon = file.IsNca ? "[NCA]" : "     ";
                sb.AppendLine($"  {icon} {file.Name} ({StorageMonitorService.FormatBytes(file.Size)})");
            }

            return sb.ToString();
        }
    }
}
