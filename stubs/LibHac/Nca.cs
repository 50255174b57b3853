// Replaces LibHac's NCA reader: header decryption (AES-XTS with header_key), section keys from the
// key area or the title key, AES-CTR section decryption, hash checks, and the PFS0 / RomFS file
// systems of each section.
using System.Buffers.Binary;
using System.Security.Cryptography;
using LibHac.Common.Keys;
using LibHac.Fs;
using LibHac.Fs.Fsa;
using LibHac.FsSystem;

namespace LibHac.Tools.FsSystem.NcaUtils
{
    public enum NcaContentType : byte { Program, Meta, Control, Manual, Data, PublicData }
    public enum DistributionType : byte { Download, GameCard }
    public enum NcaSectionType { Code, Data, Logo }
    public enum NcaFormatType : byte { Romfs, Pfs0 }
    public enum NcaHashType : byte { Auto, None, Sha256, Ivfc }
    public enum NcaEncryptionType : byte { Auto, None, XTS, AesCtr, AesCtrEx }

    public class NcaFsHeader
    {
        internal readonly byte[] Data;
        internal NcaFsHeader(byte[] data) => Data = data;

        public NcaFormatType FormatType => (NcaFormatType)Data[2];
        public NcaHashType HashType => (NcaHashType)Data[3];
        public NcaEncryptionType EncryptionType => (NcaEncryptionType)Data[4];
        internal Span<byte> HashInfo => Data.AsSpan(8, 0xF8);
        internal ulong UpperCounter => BinaryPrimitives.ReadUInt64LittleEndian(Data.AsSpan(0x140));
    }

    public class NcaHeader
    {
        internal readonly byte[] Data;

        internal NcaHeader(byte[] decrypted)
        {
            Data = decrypted;
            if (decrypted[0x200] != 'N' || decrypted[0x201] != 'C' || decrypted[0x202] != 'A' || decrypted[0x203] != '3')
                throw new InvalidDataException("Invalid NCA header: wrong header_key or not an NCA");
        }

        public DistributionType DistributionType => (DistributionType)Data[0x204];
        public NcaContentType ContentType => (NcaContentType)Data[0x205];
        /// <summary>The larger of the two key generation fields.</summary>
        public byte KeyGeneration => Math.Max(Data[0x206], Data[0x220]);
        public byte KeyAreaKeyIndex => Data[0x207];
        public long NcaSize => (long)BinaryPrimitives.ReadUInt64LittleEndian(Data.AsSpan(0x208));
        public ulong TitleId => BinaryPrimitives.ReadUInt64LittleEndian(Data.AsSpan(0x210));
        public uint SdkVersion => BinaryPrimitives.ReadUInt32LittleEndian(Data.AsSpan(0x21C));
        public byte[] RightsId => Data.AsSpan(0x230, 16).ToArray();
        public bool HasRightsId => RightsId.Any(b => b != 0);

        internal long SectionStart(int index) => BinaryPrimitives.ReadUInt32LittleEndian(Data.AsSpan(0x240 + index * 0x10)) * 0x200L;
        internal long SectionEnd(int index) => BinaryPrimitives.ReadUInt32LittleEndian(Data.AsSpan(0x244 + index * 0x10)) * 0x200L;

        public bool IsSectionEnabled(int index) => index is >= 0 and < 4 && SectionEnd(index) > SectionStart(index);

        public NcaFsHeader GetFsHeader(int index) => new(Data.AsSpan(0x400 + index * 0x200, 0x200).ToArray());

        internal byte[] EncryptedKey(int index) => Data.AsSpan(0x300 + index * 0x10, 0x10).ToArray();
    }

    public class Nca
    {
        readonly KeySet _keySet;
        readonly IStorage _storage;
        NcaHeader? _header;

        public Nca(KeySet keySet, IStorage storage)
        {
            _keySet = keySet;
            _storage = storage;
        }

        /// <summary>Decrypted on first use; without header_key this throws.</summary>
        public NcaHeader Header => _header ??= new NcaHeader(Crypto.DecryptXts(_keySet, _storage.ReadBytes(0, 0xC00)));

        public bool CanOpenSection(int index) => Header.IsSectionEnabled(index);

        public bool CanOpenSection(NcaSectionType type) => SectionIndex(type) is int i && CanOpenSection(i);

        public IFileSystem OpenFileSystem(NcaSectionType type, IntegrityCheckLevel level) =>
            OpenFileSystem(SectionIndex(type) ?? throw new LibHacException($"NCA has no {type} section"), level);

        public IFileSystem OpenFileSystem(int index, IntegrityCheckLevel level)
        {
            if (!CanOpenSection(index)) throw new LibHacException($"NCA section {index} does not exist");
            var fs = Header.GetFsHeader(index);
            long start = Header.SectionStart(index);
            IStorage section = fs.EncryptionType switch
            {
                NcaEncryptionType.None => new SubStorage(_storage, start, Header.SectionEnd(index) - start),
                NcaEncryptionType.AesCtr or NcaEncryptionType.AesCtrEx =>
                    new CtrStorage(_storage, start, Header.SectionEnd(index) - start, SectionKey(), fs.UpperCounter),
                _ => throw new NotSupportedException($"Section encryption {fs.EncryptionType} is not supported"),
            };
            var data = Integrity.OpenData(section, fs, index, level == IntegrityCheckLevel.ErrorOnInvalid);
            if (fs.FormatType == NcaFormatType.Romfs) return new RomFsFileSystem(data);
            var pfs = new PartitionFileSystem();
            pfs.Initialize(data).ThrowIfFailure();
            return pfs;
        }

        int? SectionIndex(NcaSectionType type) => (Header.ContentType, type) switch
        {
            (NcaContentType.Program, NcaSectionType.Code) => 0,
            (NcaContentType.Program, NcaSectionType.Data) => 1,
            (NcaContentType.Program, NcaSectionType.Logo) => 2,
            (_, NcaSectionType.Data) => 0,
            _ => null,
        };

        /// <summary>The AES-CTR key: the title key (rights ID) or key area entry 2.</summary>
        byte[] SectionKey()
        {
            int generation = Math.Max(0, Header.KeyGeneration - 1);
            if (Header.HasRightsId)
            {
                var rightsId = Convert.ToHexString(Header.RightsId);
                if (!_keySet.TitleKeys.TryGetValue(rightsId, out var titleKey)) throw new MissingKeyException($"title key for rights ID {rightsId}");
                var kek = _keySet.TitleKeks[generation];
                if (kek.IsZeros()) throw new MissingKeyException($"titlekek_{generation:x2}");
                return Crypto.DecryptEcb(kek.Data, titleKey);
            }
            string[] names = { "application", "ocean", "system" };
            if (Header.KeyAreaKeyIndex > 2) throw new LibHacException($"Invalid key area key index {Header.KeyAreaKeyIndex}");
            var keyAreaKey = _keySet.KeyAreaKeys[generation][Header.KeyAreaKeyIndex];
            if (keyAreaKey.IsZeros()) throw new MissingKeyException($"key_area_key_{names[Header.KeyAreaKeyIndex]}_{generation:x2}");
            return Crypto.DecryptEcb(keyAreaKey.Data, Header.EncryptedKey(2));
        }
    }

    static class Crypto
    {
        public static byte[] DecryptEcb(byte[] key, byte[] data)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            return aes.DecryptEcb(data, PaddingMode.None);
        }

        /// <summary>AES-128-XTS over 0x200-byte sectors; the tweak is the sector number, big-endian.</summary>
        public static byte[] DecryptXts(KeySet keySet, byte[] data)
        {
            if (keySet.HeaderKey.IsZeros()) throw new MissingKeyException("header_key");
            using var dataKey = Aes.Create();
            dataKey.Key = keySet.HeaderKey.Data[..16];
            using var tweakKey = Aes.Create();
            tweakKey.Key = keySet.HeaderKey.Data[16..];
            var output = new byte[data.Length];
            var tweak = new byte[16];
            for (int sector = 0; sector < data.Length / 0x200; sector++)
            {
                Array.Clear(tweak);
                BinaryPrimitives.WriteUInt64BigEndian(tweak.AsSpan(8), (ulong)sector);
                var t = tweakKey.EncryptEcb(tweak, PaddingMode.None);
                for (int block = 0; block < 0x20; block++)
                {
                    int at = sector * 0x200 + block * 16;
                    var buffer = new byte[16];
                    for (int i = 0; i < 16; i++) buffer[i] = (byte)(data[at + i] ^ t[i]);
                    buffer = dataKey.DecryptEcb(buffer, PaddingMode.None);
                    for (int i = 0; i < 16; i++) output[at + i] = (byte)(buffer[i] ^ t[i]);
                    // Multiply the tweak by x in GF(2^128), little-endian.
                    int carry = 0;
                    for (int i = 0; i < 16; i++)
                    {
                        int next = t[i] >> 7;
                        t[i] = (byte)((t[i] << 1) | carry);
                        carry = next;
                    }
                    if (carry != 0) t[0] ^= 0x87;
                }
            }
            return output;
        }
    }

    /// <summary>AES-CTR over a section: counter = upper counter, then absolute offset / 16, big-endian.</summary>
    sealed class CtrStorage : IStorage
    {
        readonly IStorage _base;
        readonly long _start, _size;
        readonly Aes _aes;
        readonly ulong _upper;

        public CtrStorage(IStorage baseStorage, long start, long size, byte[] key, ulong upperCounter)
        {
            _base = baseStorage;
            _start = start;
            _size = size;
            _upper = upperCounter;
            _aes = Aes.Create();
            _aes.Key = key;
        }

        public Result Read(long offset, Span<byte> destination)
        {
            if (offset < 0 || offset + destination.Length > _size) return new Result("Read out of range");
            long absolute = _start + offset;
            long alignedStart = absolute & ~15L;
            long alignedEnd = (absolute + destination.Length + 15) & ~15L;
            var buffer = new byte[alignedEnd - alignedStart];
            var result = _base.Read(alignedStart, buffer.AsSpan(0, (int)Math.Min(buffer.Length, _start + _size - alignedStart)));
            if (result.IsFailure()) return result;
            var counters = new byte[buffer.Length];
            for (int i = 0; i < counters.Length; i += 16)
            {
                BinaryPrimitives.WriteUInt64BigEndian(counters.AsSpan(i), _upper);
                BinaryPrimitives.WriteUInt64BigEndian(counters.AsSpan(i + 8), (ulong)((alignedStart + i) / 16));
            }
            var keystream = _aes.EncryptEcb(counters, PaddingMode.None);
            int skip = (int)(absolute - alignedStart);
            for (int i = 0; i < destination.Length; i++) destination[i] = (byte)(buffer[skip + i] ^ keystream[skip + i]);
            return Result.Success;
        }

        public Result GetSize(out long size)
        {
            size = _size;
            return Result.Success;
        }

        public void Dispose() => _aes.Dispose();
    }

    /// <summary>Finds a section's data region from its hash info, checking the hashes when asked.</summary>
    static class Integrity
    {
        public static IStorage OpenData(IStorage section, NcaFsHeader fs, int index, bool check)
        {
            var info = fs.HashInfo;
            switch (fs.HashType)
            {
                case NcaHashType.Sha256:
                {
                    var master = info[..0x20].ToArray();
                    int blockSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(info[0x20..]);
                    var table = Region(section, info[0x28..]);
                    var data = Region(section, info[0x38..]);
                    if (check)
                    {
                        Verify(table, 0x7FFFFFFF, master, index, 0, pad: false);
                        Verify(data, blockSize, table.ReadBytes(0, (int)table.GetSize()), index, 1, pad: false);
                    }
                    return data;
                }
                case NcaHashType.Ivfc:
                {
                    if (info[0] != 'I' || info[1] != 'V' || info[2] != 'F' || info[3] != 'C') throw new InvalidDataException($"Section {index}: invalid IVFC header");
                    int masterSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(info[8..]);
                    var expected = info.Slice(0xC0, masterSize).ToArray();
                    IStorage? level = null;
                    for (int i = 0; i < 6; i++)
                    {
                        var entry = info[(0x10 + i * 0x18)..];
                        if (BinaryPrimitives.ReadUInt64LittleEndian(entry[8..]) == 0) continue;
                        level = Region(section, entry);
                        if (check)
                        {
                            Verify(level, 1 << (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[16..]), expected, index, i, pad: true);
                            expected = level.ReadBytes(0, (int)level.GetSize());
                        }
                    }
                    return level ?? throw new InvalidDataException($"Section {index}: IVFC has no levels");
                }
                default:
                    return section;
            }
        }

        static IStorage Region(IStorage section, ReadOnlySpan<byte> offsetAndSize) => new SubStorage(section,
            (long)BinaryPrimitives.ReadUInt64LittleEndian(offsetAndSize), (long)BinaryPrimitives.ReadUInt64LittleEndian(offsetAndSize[8..]));

        /// <summary>Each block's SHA-256 must equal the next 32 bytes of hashes.</summary>
        static void Verify(IStorage data, int blockSize, byte[] hashes, int index, int level, bool pad)
        {
            long size = data.GetSize();
            for (long at = 0, n = 0; at < size; at += blockSize, n++)
            {
                var block = data.ReadBytes(at, (int)Math.Min(blockSize, size - at));
                if (pad && block.Length < blockSize) Array.Resize(ref block, blockSize);
                if ((n + 1) * 32 > hashes.Length || !SHA256.HashData(block).AsSpan().SequenceEqual(hashes.AsSpan((int)n * 32, 32)))
                    throw new InvalidDataException($"Hash mismatch in section {index}, level {level}, block {n}");
            }
        }
    }
}

namespace LibHac.Tools.Fs
{
    using LibHac.Tools.FsSystem;

    public enum XciPartitionType { Update, Normal, Secure, Logo }

    /// <summary>A game card image: "HEAD" at 0x100 and a root HFS0 that names the partitions.</summary>
    public class Xci
    {
        readonly Sha256PartitionFileSystem _root = new();

        public Xci(KeySet keySet, IStorage storage)
        {
            var header = storage.ReadBytes(0, 0x200);
            if (header[0x100] != 'H' || header[0x101] != 'E' || header[0x102] != 'A' || header[0x103] != 'D')
                throw new InvalidDataException("Invalid XCI header");
            long rootOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(0x130));
            _root.Initialize(new SubStorage(storage, rootOffset, storage.GetSize() - rootOffset)).ThrowIfFailure();
        }

        static string Name(XciPartitionType type) => type.ToString().ToLowerInvariant();

        public bool HasPartition(XciPartitionType type) =>
            _root.ReadDirectory("/").Any(e => e.Name == Name(type));

        public Sha256PartitionFileSystem OpenPartition(XciPartitionType type)
        {
            var file = new Common.UniqueRef<IFile>();
            _root.OpenFile(ref file.Ref, new Common.U8Span(Name(type)), OpenMode.Read).ThrowIfFailure();
            var partition = new Sha256PartitionFileSystem();
            partition.Initialize(file.Release().AsStorage()).ThrowIfFailure();
            return partition;
        }
    }
}
