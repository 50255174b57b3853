/*
 * Merges a base NSP, an update NSP and any number of DLC NSPs into one PFS0 container. Each input
 * is unpacked into its own temporary folder by parsing its PFS0 header, entry table and string
 * table. The files are gathered into one name-keyed dictionary in the order base, update, then
 * DLC, so a later file with the same name replaces an earlier one. BuildNspFromFiles then writes a
 * new header, entry table, string table and the file data, all in sorted name order. A finally
 * block removes the temporary folders whether or not the merge succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Android.Content;
using Microsoft.Maui.Storage;

namespace SwitchToolkit.Services
{
    /// <summary>
    /// Service for merging base game + update (+ DLC) NSP files with update and DLC override
    /// </summary>
    public class NspMergeService
    {
        /// <summary>
        /// Caller-supplied callback; Log invokes it for every message before writing to logcat, so
        /// it must not be null.
        /// </summary>
        private readonly Action<string> _logger;
        private const string TAG = "NspMergeService";

        public NspMergeService(Action<string> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Sends each message both to the callback and to the Android debug log under TAG.
        /// </summary>
        private void Log(string message)
        {
            _logger(message);
            Android.Util.Log.Debug(TAG, message);
        }

        /// <summary>
        /// Merge base game NSP with update NSP and DLC NSPs - update files override base game, and
        /// DLC files, added after them, override both
        /// </summary>
        public void MergeNspFiles(string baseNspPath, string updateNspPath, string outputPath, IReadOnlyList<string> dlcNspPaths)
        {
            // These stay null until the folders are named, so the finally block deletes only what
            // was set up; any exception from extraction or building still reaches the caller after
            // that cleanup.
            string? baseTempDir = null;
            string? updateTempDir = null;
            var dlcTempDirs = new List<string>();

            try
            {
                Log($"=== Starting NSP Merge ===");
                Log($"Base NSP: {baseNspPath}");
                Log($"Update NSP: {updateNspPath}");
                Log($"Output: {outputPath}");

                // Create temp directories
                baseTempDir = Path.Combine(Path.GetTempPath(), $"nsp_merge_base_{Guid.NewGuid():N}");
                // A fresh GUID in each folder name keeps repeated or concurrent merges from
                // sharing a temporary folder.
                updateTempDir = Path.Combine(Path.GetTempPath(), $"nsp_merge_update_{Guid.NewGuid():N}");

                Directory.CreateDirectory(baseTempDir);
                Directory.CreateDirectory(updateTempDir);

                Log($"[STEP 1] Extracting base NSP...");
                ExtractNspToDirectory(baseNspPath, baseTempDir);

                Log($"[STEP 2] Extracting update NSP...");
                ExtractNspToDirectory(updateNspPath, updateTempDir);

                // DLCs are extracted in list order, and that order also decides which DLC wins
                // when two contain the same file name. An empty list merges only base and update.
                for (int i = 0; i < dlcNspPaths.Count; i++)
                {
                    Log($"[STEP 2.{i + 1}] Extracting DLC NSP: {dlcNspPaths[i]}");
                    // The path is recorded before the folder is created, so cleanup can find it
                    // even if creation or extraction fails; the Where(Directory.Exists) filter
                    // below skips any folder never made.
                    dlcTempDirs.Add(Path.Combine(Path.GetTempPath(), $"nsp_merge_dlc_{Guid.NewGuid():N}"));
                    Directory.CreateDirectory(dlcTempDirs[i]);
                    ExtractNspToDirectory(dlcNspPaths[i], dlcTempDirs[i]);
                }

                Log($"[STEP 3] Merging files...");
                
                // Get list of all files from both directories
                var allFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                
                // Add base files
                int baseFileCount = 0;
                // Only the top level of the folder is listed, which is where ExtractNspToDirectory
                // puts each entry. The dictionary compares names case-insensitively, so "A.nca"
                // and "a.nca" count as one entry.
                foreach (var file in Directory.GetFiles(baseTempDir))
                {
                    var filename = Path.GetFileName(file);
                    allFiles[filename] = file;
                    baseFileCount++;
                }
                Log($"  → Base files: {baseFileCount}");
                
                // Add/override with update files, then with each DLC's files
                int updateFileCount = 0;
                int overwrittenCount = 0;
                // Update files are added first, then each DLC's files in list order, each
                // replacing any earlier path under the same name. For example, if base and update
                // both hold "x.nca", the update's copy is kept and overwrittenCount becomes 1; a
                // DLC file also named "x.nca" then replaces it and raises the count to 2.
                foreach (var file in Directory.GetFiles(updateTempDir).Concat(dlcTempDirs.SelectMany(Directory.GetFiles)))
                {
                    var filename = Path.GetFileName(file);
                    bool wasOverwritten = allFiles.ContainsKey(filename);
                    allFiles[filename] = file;
                    // Counts update and DLC files together, matching the log line below.
                    updateFileCount++;
                    
                    if (wasOverwritten)
                    {
                        Log($"  ⚠ Overwriting: {filename}");
                        overwrittenCount++;
                    }
                }
                Log($"  → Update and DLC files: {updateFileCount}");
                Log($"  → Overwritten files: {overwrittenCount}");
                Log($"  → Total merged files: {allFiles.Count}");

                Log($"[STEP 4] Building merged NSP...");
                
                // Create merged NSP using PFS0 format
                BuildNspFromFiles(allFiles, outputPath);

                Log($"✓ NSP merge complete!");
                Log($"Output: {outputPath}");
            }
            finally
            {
                // Cleanup temp directories
                try
                {
                    if (baseTempDir != null && Directory.Exists(baseTempDir))
                    {
                        Directory.Delete(baseTempDir, recursive: true);
                        Log($"[CLEANUP] Base temp directory removed");
                    }
                    if (updateTempDir != null && Directory.Exists(updateTempDir))
                    {
                        Directory.Delete(updateTempDir, recursive: true);
                        Log($"[CLEANUP] Update temp directory removed");
                    }
                    foreach (var dlcTempDir in dlcTempDirs.Where(Directory.Exists))
                    {
                        Directory.Delete(dlcTempDir, recursive: true);
                        Log($"[CLEANUP] DLC temp directory removed");
                    }
                }
                catch (Exception ex)
                {
                    // Cleanup errors are logged and not rethrown, so they cannot replace an
                    // exception from the try block or fail a finished merge.
                    Log($"Warning: Could not clean up temp directories: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Extract NSP (PFS0) file to directory
        /// </summary>
        private void ExtractNspToDirectory(string nspPath, string targetDir)
        {
            // The parser expects a 16-byte header ("PFS0", entry count, string-table size, four
            // unread bytes), then 24 bytes per entry, then the string table, then the file data.
            using (var sourceStream = File.OpenRead(nspPath))
            {
                // Read PFS0 header
                var headerBytes = new byte[16];
                sourceStream.Read(headerBytes, 0, 16);
                
                var magic = Encoding.ASCII.GetString(headerBytes, 0, 4);
                if (magic != "PFS0")
                {
                    throw new Exception($"Invalid NSP file: Expected PFS0 magic, got '{magic}'");
                }
                
                int fileCount = BitConverter.ToInt32(headerBytes, 4);
                int stringTableSize = BitConverter.ToInt32(headerBytes, 8);
                
                Log($"  → Files: {fileCount}, String table: {stringTableSize} bytes");

                // Read file entries
                var fileEntries = new List<(string name, long offset, long size)>();
                // Entry offsets count from the start of the data region. For example, with 2
                // entries and a 12-byte string table, data starts at 16 + 48 + 12 = 76, so an
                // entry offset of 100 is absolute position 176.
                long dataStart = 16 + (fileCount * 24) + stringTableSize;
                
                for (int i = 0; i < fileCount; i++)
                {
                    var entryBytes = new byte[24];
                    sourceStream.Read(entryBytes, 0, 24);
                    
                    long offset = BitConverter.ToInt64(entryBytes, 0);
                    long size = BitConverter.ToInt64(entryBytes, 8);
                    // The last four bytes of each entry are not read.
                    int nameOffset = BitConverter.ToInt32(entryBytes, 16);
                    
                    // Read filename from string table
                    long currentPos = sourceStream.Position;
                    sourceStream.Position = 16 + (fileCount * 24) + nameOffset; // 16(header) + 24*n + offset
                    var nameBytes = new List<byte>();
                    int b;
                    // Names end at a NUL byte; the loop also stops at end of stream (-1), so a
                    // name with no terminator ends at the file's end.
                    while ((b = sourceStream.ReadByte()) != 0 && b != -1)
                    {
                        nameBytes.Add((byte)b);
                    }
                    var filename = Encoding.UTF8.GetString(nameBytes.ToArray());
                    // Restoring the position puts the stream back at the start of the next 24-byte
                    // entry.
                    sourceStream.Position = currentPos;
                    
                    fileEntries.Add((filename, offset + dataStart, size));
                }

                // Extract each file
                foreach (var (filename, offset, filesize) in fileEntries)
                {
                    sourceStream.Position = offset;
                    
                    // Entry names come from the input file, so CombineWithin places each one under
                    // targetDir and throws if it would land outside it.
                    var targetPath = CombineWithin(targetDir, filename);
                    using (var targetStream = File.Create(targetPath))
                    {
                        var buffer = new byte[65536]; // 64KB buffer
                        long remaining = filesize;
                        
                        while (remaining > 0)
                        {
                            // toRead is at most the 64 KB buffer length, so the cast to int cannot
                            // overflow.
                            int toRead = (int)Math.Min(buffer.Length, remaining);
                            int read = sourceStream.Read(buffer, 0, toRead);
                            // A zero-byte read means the source ended; the loop stops, and the
                            // output file holds whatever was copied so far.
                            if (read == 0) break;
                            
                            targetStream.Write(buffer, 0, read);
                            remaining -= read;
                        }
                        
                        Log($"    ✓ Extracted: {filename} ({filesize:N0} bytes)");
                    }
                }
            }
        }

        /// <summary>
        /// Same containment check as in NcaExtractionService, with an NSP-specific message: baseDir
        /// "/tmp/x" with name "a.nca" gives "/tmp/x/a.nca" and passes, while "../a.nca" resolves to
        /// "/tmp/a.nca" and throws.
        /// </summary>
        private static string CombineWithin(string baseDir, string name)
        {
            string root = Path.GetFullPath(baseDir);
            if (!Path.EndsInDirectorySeparator(root))
            {
                root += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(Path.Combine(baseDir, name));
            if (!full.StartsWith(root, StringComparison.Ordinal))
            {
                throw new Exception($"Invalid NSP file: entry name '{name}' points outside the extraction folder");
            }
            return full;
        }

        /// <summary>
        /// Build NSP (PFS0) file from extracted files
        /// </summary>
        internal void BuildNspFromFiles(Dictionary<string, string> files, string outputPath)
        {
            // Keys are the names stored in the container and values are the host paths holding
            // their bytes; the output file is created or truncated before anything is written.
            using (var outputStream = File.Create(outputPath))
            {
                // Calculate string table
                var fileNameOffsets = new Dictionary<string, int>();
                int currentOffset = 0;
                // The entry, string-table and data passes all sort names with the same default
                // comparer, so entry i, name i and data block i match. Example: "a.nca" gets name
                // offset 0 and "b.tik" gets 6 (5 bytes plus the terminator), for a 12-byte table.
                foreach (var file in files.Keys.OrderBy(x => x))
                {
                    fileNameOffsets[file] = currentOffset;
                    currentOffset += Encoding.UTF8.GetByteCount(file) + 1; // +1 for null terminator
                }
                
                int stringTableSize = currentOffset;
                int fileCount = files.Count;
                
                // Calculate METADATA SIZE = header(16) + fileEntries(24*n) + stringTable
                // This is where data STARTS, and offsets must be RELATIVE to data start
                long dataStart = 16 + (fileCount * 24) + stringTableSize;
                Log($"  → Building string table: {stringTableSize} bytes for {fileCount} files");
                
                // Write PFS0 header (16 bytes before data section)
                var header = new byte[16];
                Encoding.ASCII.GetBytes("PFS0").CopyTo(header, 0);
                BitConverter.GetBytes(fileCount).CopyTo(header, 4);
                // Bytes 12 to 15 of the header stay zero because the array is newly allocated.
                BitConverter.GetBytes(stringTableSize).CopyTo(header, 8);
                outputStream.Write(header, 0, 16);
                
                // Write file entries with correct RELATIVE offsets
                // Offset should be where the file's data is RELATIVE to data start
                long currentDataOffset = 0; // relative offset from data start
                foreach (var (filename, filepath) in files.OrderBy(x => x.Key))
                {
                    // Sizes are read from the host files here and again in the data pass, so the
                    // files must not change between the two passes.
                    var fileInfo = new FileInfo(filepath);
                    long fileSize = fileInfo.Length;
                    
                    var entry = new byte[24];
                    BitConverter.GetBytes(currentDataOffset).CopyTo(entry, 0); // offset relative to data start
                    BitConverter.GetBytes(fileSize).CopyTo(entry, 8);
                    // The last four bytes of each entry stay zero. Continuing the example, if
                    // "a.nca" is 100 bytes, "b.tik" gets data offset 100 and name offset 6.
                    BitConverter.GetBytes(fileNameOffsets[filename]).CopyTo(entry, 16);
                    outputStream.Write(entry, 0, 24);
                    
                    currentDataOffset += fileSize; // Next file starts after this one (relative)
                }
                
                // Write string table
                foreach (var filename in files.Keys.OrderBy(x => x))
                {
                    var nameBytes = Encoding.UTF8.GetBytes(filename);
                    outputStream.Write(nameBytes, 0, nameBytes.Length);
                    outputStream.WriteByte(0); // null terminator
                }
                
                // Write file data
                Log($"[STEP 5] Writing {fileCount} files to merged NSP...");
                long totalWritten = 0;
                int currentFile = 0;
                foreach (var (filename, filepath) in files.OrderBy(x => x.Key))
                {
                    currentFile++;
                    var fileInfo = new FileInfo(filepath);
                    long filesize = fileInfo.Length;
                    
                    Log($"  [{currentFile}/{fileCount}] Writing {filename}: {filesize:N0} bytes");
                    
                    using (var inputStream = File.OpenRead(filepath))
                    {
                        var buffer = new byte[65536]; // 64KB buffer
                        int bytesRead;
                        // Copies to end of file rather than by recorded size; totalWritten adds
                        // the FileInfo length, not the bytes actually copied.
                        while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            outputStream.Write(buffer, 0, bytesRead);
                        }
                        totalWritten += filesize;
                    }
                }
                
                Log($"✓ All file data written: {totalWritten:N0} bytes total");
                // Adds the metadata size to the summed data; in the example, 76 + 100 + 20 (for a
                // 20-byte "b.tik") gives 196 bytes.
                Log($"✓ Merged NSP size: {(totalWritten + dataStart):N0} bytes");
            }
        }
    }
}
