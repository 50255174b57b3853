using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using LibHac.Common;
using LibHac.Fs;
using LibHac.Fs.Fsa;
using LibHac.FsSystem;
using LibHac.Tools.FsSystem;
using ZstdSharp;

namespace SwitchToolkit.Services;

/// <summary>
/// Turns an NSZ (a PFS0 whose .ncz files are compressed NCAs) back into an NSP. No keys are needed:
/// each NCZ carries the key and counter of every section it re-encrypts.
/// </summary>
public class NszService
{
    private const int NczHeaderSize = 0x4000;
    private readonly Action<string> _status;

    public NszService(Action<string> status)
    {
        _status = status;
    }

    /// <summary>
    /// Writes the NSP with every .ncz turned back into its .nca and every other file copied as it
    /// is. A file that is not a PFS0, or an NCZ with a wrong magic, throws.
    /// </summary>
    public void DecompressNszToNsp(string nszPath, string outputPath)
    {
        _status($"📖 Reading {Path.GetFileName(nszPath)}...");
        using var storage = new LocalStorage(nszPath, FileAccess.Read);
        var pfs = new PartitionFileSystem();
        pfs.Initialize(storage).ThrowIfFailure();

        // Each file is written out first, so the NSP header can carry the decompressed sizes.
        var tempDir = Path.Combine(Path.GetTempPath(), $"nsz_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);
        try
        {
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in pfs.EnumerateEntries())
            {
                using var file = new UniqueRef<IFile>();
                pfs.OpenFile(ref file.Ref, entry.FullPath.ToU8Span(), OpenMode.Read).ThrowIfFailure();
                var tempPath = Path.Combine(tempDir, files.Count.ToString());
                using (var input = file.Get.AsStream())
                using (var output = File.Create(tempPath))
                {
                    if (entry.Name.EndsWith(".ncz", StringComparison.OrdinalIgnoreCase))
                    {
                        _status($"🔓 Decompressing {entry.Name}...");
                        DecompressNcz(input, output);
                        files[Path.ChangeExtension(entry.Name, ".nca")] = tempPath;
                    }
                    else
                    {
                        _status($"📄 Copying {entry.Name}...");
                        input.CopyTo(output);
                        files[entry.Name] = tempPath;
                    }
                }
            }

            _status($"💾 Writing {Path.GetFileName(outputPath)}...");
            new NspMergeService(_status).BuildNspFromFiles(files, outputPath);
        }
        finally
        {
            Directory.Delete(tempDir, recursive: true);
        }
    }

    private record NczSection(long Offset, long Size, long CryptoType, byte[] Key, byte[] Counter);

    /// <summary>
    /// The first 0x4000 bytes as they are, then the sections table, then the rest of the NCA as
    /// one zstd stream or as blocks. Each section is encrypted again on the way out.
    /// </summary>
    private static void DecompressNcz(Stream input, Stream output)
    {
        var header = new byte[NczHeaderSize];
        input.ReadExactly(header);
        output.Write(header);

        var buffer = new byte[0x40];
        input.ReadExactly(buffer, 0, 16);
        if (Encoding.ASCII.GetString(buffer, 0, 8) != "NCZSECTN")
            throw new InvalidDataException("Invalid NCZ: NCZSECTN header not found");
        long sectionCount = BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(8));
        var sections = new List<NczSection>();
        for (long i = 0; i < sectionCount; i++)
        {
            input.ReadExactly(buffer, 0, 0x40);
            sections.Add(new NczSection(
                BinaryPrimitives.ReadInt64LittleEndian(buffer),
                BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(8)),
                BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(16)),
                buffer[0x20..0x30],
                buffer[0x30..0x40]));
        }

        long bodyStart = input.Position;
        var magic = new byte[8];
        bool blocks = input.ReadAtLeast(magic, 8, throwOnEndOfStream: false) == 8 && Encoding.ASCII.GetString(magic) == "NCZBLOCK";
        if (!blocks)
            input.Position = bodyStart;

        long position = NczHeaderSize;
        foreach (var chunk in blocks ? ReadBlocks(input) : ReadSolid(input))
        {
            Encrypt(sections, chunk, position);
            output.Write(chunk);
            position += chunk.Length;
        }
    }

    private static IEnumerable<byte[]> ReadSolid(Stream input)
    {
        using var zstd = new DecompressionStream(input, leaveOpen: true);
        var buffer = new byte[0x100000];
        int read;
        while ((read = zstd.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false)) > 0)
            yield return buffer[..read];
    }

    private static IEnumerable<byte[]> ReadBlocks(Stream input)
    {
        var header = new byte[16];
        input.ReadExactly(header);
        int blockSize = 1 << header[3];
        int blockCount = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        long remaining = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(8));
        var sizes = new byte[blockCount * 4];
        input.ReadExactly(sizes);

        using var zstd = new Decompressor();
        for (int i = 0; i < blockCount; i++)
        {
            int compressedSize = BinaryPrimitives.ReadInt32LittleEndian(sizes.AsSpan(i * 4));
            int size = (int)Math.Min(blockSize, remaining);
            var compressed = new byte[compressedSize];
            input.ReadExactly(compressed);
            // A block that did not shrink is stored as it is.
            yield return compressedSize >= size ? compressed : zstd.Unwrap(compressed).ToArray();
            remaining -= size;
        }
    }

    /// <summary>
    /// AES-CTR over the part of each encrypted section (type 3 or 4) that the chunk covers; the
    /// counter's low 8 bytes are the absolute offset / 16, big-endian.
    /// </summary>
    private static void Encrypt(List<NczSection> sections, byte[] chunk, long position)
    {
        foreach (var section in sections)
        {
            if (section.CryptoType != 3 && section.CryptoType != 4)
                continue;
            long start = Math.Max(position, section.Offset);
            long end = Math.Min(position + chunk.Length, section.Offset + section.Size);
            if (start >= end)
                continue;

            long alignedStart = start & ~15L;
            var counters = new byte[(end - alignedStart + 15) & ~15L];
            for (int i = 0; i < counters.Length; i += 16)
            {
                section.Counter.AsSpan(0, 8).CopyTo(counters.AsSpan(i));
                BinaryPrimitives.WriteUInt64BigEndian(counters.AsSpan(i + 8), (ulong)((alignedStart + i) / 16));
            }
            using var aes = Aes.Create();
            aes.Key = section.Key;
            var keystream = aes.EncryptEcb(counters, PaddingMode.None);
            for (long p = start; p < end; p++)
                chunk[p - position] ^= keystream[p - alignedStart];
        }
    }
}
