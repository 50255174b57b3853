/*
 * Extracts the RomFS (Data) and ExeFS (Code) sections of an already opened NCA to folders on the
 * host disk. Each public method checks that the section can be opened and opens it as a LibHac
 * file system that raises an error on invalid integrity data. It then passes that file system to
 * ExtractDirectory on a thread-pool task, which walks the tree recursively and copies each file.
 * Logging and progress go through the two injected callback interfaces. Exceptions are caught and
 * returned as a failed OperationResult rather than thrown, and destination paths go through
 * CombineWithin so no entry name can resolve outside the output folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using LibHac;
using LibHac.Tools.FsSystem;
using LibHac.Tools.FsSystem.NcaUtils;
using LibHac.Fs;
using LibHac.Fs.Fsa;
using LibHac.Common;
using SwitchToolkit.Models;

namespace SwitchToolkit.Services
{
    public class NcaExtractionService
    {
        /// <summary>
        /// Receives step and result messages; each public method writes to it around the extraction
        /// and in its catch block.
        /// </summary>
        public interface ILogger
        {
            void Log(string message);
        }

        /// <summary>
        /// Receives short status text for the UI; ExtractDirectory also calls it after every 100th
        /// file copied within one subtree.
        /// </summary>
        public interface IProgressReporter
        {
            void UpdateProgress(string message);
        }

        private readonly ILogger _logger;
        private readonly IProgressReporter _progressReporter;

        /// <summary>
        /// Neither argument is checked for null; every log and progress call uses the stored
        /// reference directly.
        /// </summary>
        public NcaExtractionService(ILogger logger, IProgressReporter progressReporter)
        {
            _logger = logger;
            _progressReporter = progressReporter;
        }

        public async Task<OperationResult> ExtractRomFsAsync(Nca nca, string outputDir)
        {
            try
            {
                _logger.Log($"[STEP 1/2] Opening RomFS...");
                _progressReporter.UpdateProgress("Opening RomFS...");

                // Check if RomFS section exists
                if (!nca.CanOpenSection(NcaSectionType.Data))
                {
                    // Returned before anything is written, so outputDir is left untouched when the
                    // section is absent.
                    return OperationResult.Fail("NCA does not contain a RomFS section");
                }

                // Open RomFS
                using var romfs = nca.OpenFileSystem(NcaSectionType.Data, IntegrityCheckLevel.ErrorOnInvalid);
                
                _logger.Log($"[STEP 2/2] Extracting files...");
                _progressReporter.UpdateProgress("Extracting RomFS files...");

                // Written inside the Task.Run lambda and read only after the await, so the value
                // logged below is the finished count.
                int fileCount = 0;
                
                // Extract all files recursively
                await Task.Run(() =>
                {
                    // "/" is the root of the section's file system; romfs stays open for the whole
                    // awaited task because its using declaration spans the rest of the try block.
                    fileCount = ExtractDirectory(romfs, "/", outputDir);
                });

                _logger.Log($"✓ Extracted {fileCount} files to: {outputDir}");
                return OperationResult.Ok($"Extracted {fileCount} files successfully");
            }
            catch (Exception ex)
            {
                _logger.Log($"❌ RomFS extraction failed: {ex.Message}");
                // Any exception ends up here as a failed result carrying its message, including
                // integrity errors raised while opening or reading the section.
                return OperationResult.Fail($"RomFS extraction failed: {ex.Message}");
            }
        }

        public async Task<OperationResult> ExtractExeFsAsync(Nca nca, string outputDir)
        {
            try
            {
                _logger.Log($"[STEP 1/2] Opening ExeFS...");
                _progressReporter.UpdateProgress("Opening ExeFS...");

                // Check if ExeFS section exists
                if (!nca.CanOpenSection(NcaSectionType.Code))
                {
                    return OperationResult.Fail("NCA does not contain an ExeFS section");
                }

                // Open ExeFS
                using var exefs = nca.OpenFileSystem(NcaSectionType.Code, IntegrityCheckLevel.ErrorOnInvalid);
                
                _logger.Log($"[STEP 2/2] Extracting files...");
                _progressReporter.UpdateProgress("Extracting ExeFS files...");

                int fileCount = 0;
                
                // Extract all files recursively
                await Task.Run(() =>
                {
                    fileCount = ExtractDirectory(exefs, "/", outputDir);
                });

                _logger.Log($"✓ Extracted {fileCount} files to: {outputDir}");
                return OperationResult.Ok($"Extracted {fileCount} files successfully");
            }
            catch (Exception ex)
            {
                _logger.Log($"❌ ExeFS extraction failed: {ex.Message}");
                return OperationResult.Fail($"ExeFS extraction failed: {ex.Message}");
            }
        }

        /// <summary>
        /// A missing section is skipped here instead of failing, so an NCA with neither section
        /// still returns Ok with a count of 0. Each section goes into its own romfs or exefs
        /// subfolder under baseOutputDir.
        /// </summary>
        public async Task<OperationResult> ExtractAllSectionsAsync(Nca nca, string baseOutputDir)
        {
            try
            {
                int totalExtracted = 0;

                // Extract RomFS if available
                if (nca.CanOpenSection(NcaSectionType.Data))
                {
                    _logger.Log($"[STEP 1/2] Extracting RomFS...");
                    string romfsDir = Path.Combine(baseOutputDir, "romfs");
                    Directory.CreateDirectory(romfsDir);

                    using var romfs = nca.OpenFileSystem(NcaSectionType.Data, IntegrityCheckLevel.ErrorOnInvalid);
                    // The count is awaited before the ExeFS step starts; if that step throws, the
                    // RomFS files already written stay on disk.
                    int fileCount = await Task.Run(() => ExtractDirectory(romfs, "/", romfsDir));
                    totalExtracted += fileCount;
                    _logger.Log($"  ✓ RomFS: {fileCount} files");
                }

                // Extract ExeFS if available
                if (nca.CanOpenSection(NcaSectionType.Code))
                {
                    _logger.Log($"[STEP 2/2] Extracting ExeFS...");
                    string exefsDir = Path.Combine(baseOutputDir, "exefs");
                    Directory.CreateDirectory(exefsDir);

                    using var exefs = nca.OpenFileSystem(NcaSectionType.Code, IntegrityCheckLevel.ErrorOnInvalid);
                    int fileCount = await Task.Run(() => ExtractDirectory(exefs, "/", exefsDir));
                    totalExtracted += fileCount;
                    _logger.Log($"  ✓ ExeFS: {fileCount} files");
                }

                _logger.Log($"✓ Total extracted: {totalExtracted} files to: {baseOutputDir}");
                return OperationResult.Ok($"Extracted {totalExtracted} files successfully");
            }
            catch (Exception ex)
            {
                _logger.Log($"❌ Extraction failed: {ex.Message}");
                return OperationResult.Fail($"Extraction failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Copies the tree under sourcePath into destPath and returns the number of files written
        /// in that subtree; directories themselves are not counted.
        /// </summary>
        private int ExtractDirectory(IFileSystem fs, string sourcePath, string destPath)
        {
            int fileCount = 0;

            // Create destination directory
            Directory.CreateDirectory(destPath);

            // Only the entries directly under sourcePath are listed; subdirectories are handled by
            // the recursive call below.
            foreach (var entry in fs.EnumerateEntries(sourcePath, "*", SearchOptions.Default))
            {
                // LibHac paths use forward slashes, so any backslash from Path.Combine is
                // replaced: "/" and "data" give "/data", then "/data" and "a.bin" give
                // "/data/a.bin".
                string srcFilePath = Path.Combine(sourcePath, entry.Name).Replace("\\", "/");
                string destFilePath = CombineWithin(destPath, entry.Name);

                if (entry.Type == DirectoryEntryType.Directory)
                {
                    // Recursively extract subdirectories
                    fileCount += ExtractDirectory(fs, srcFilePath, destFilePath);
                }
                else if (entry.Type == DirectoryEntryType.File)
                {
                    // Extract file
                    using var fileRef = new UniqueRef<IFile>();
                    // ThrowIfFailure turns a failed LibHac result into an exception, which the
                    // calling public method reports as a failed OperationResult.
                    fs.OpenFile(ref fileRef.Ref, srcFilePath.ToU8Span(), OpenMode.Read).ThrowIfFailure();

                    using var destFileStream = File.Create(destFilePath);
                    fileRef.Get.AsStream().CopyTo(destFileStream);
                    fileCount++;

                    // Report progress every 100 files
                    if (fileCount % 100 == 0)
                    {
                        _progressReporter.UpdateProgress($"Extracted {fileCount} files...");
                    }
                }
            }

            return fileCount;
        }

        /// <summary>
        /// Resolves name under baseDir and throws if the result leaves it. The separator appended
        /// to root stops a sibling such as "/out2" from passing the prefix test for "/out". For
        /// example, baseDir "/out" with name "../x" resolves to "/x", which does not start with
        /// "/out/", so this throws.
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
                throw new InvalidDataException($"Entry name '{name}' points outside the output folder");
            }
            return full;
        }
    }
}
