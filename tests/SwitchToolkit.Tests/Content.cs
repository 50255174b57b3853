// Test helper: random keys written into a prod.keys, and NCA, NSP, HFS0, XCI, NCZ/NSZ and RAR 4
// files built from them, following the formats in ../shared/DESIGN.md.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using ZstdSharp;

namespace SwitchToolkit.Tests;

/// <summary>
/// Encrypted is the NCA as written to disk, with the header under XTS and the sections under CTR.
/// Plain is the same bytes unencrypted. Section offsets and sizes are absolute within the NCA and
/// include the padding to 0x200.
/// </summary>
public record GameNca(byte[] Encrypted, byte[] Plain, List<(long Offset, long Size, byte[] Key, ulong Upper)> Sections);

public class Content
{
    /// <summary>
    /// The first 16 bytes are the XTS data key and the last 16 the tweak key (see EncryptXts).
    /// </summary>
    public readonly byte[] HeaderKey = RandomNumberGenerator.GetBytes(32);
    public readonly byte[] KeyAreaKey = RandomNumberGenerator.GetBytes(16);
    public readonly byte[] TitleKek = RandomNumberGenerator.GetBytes(16);

    public void WriteProdKeys(string path) => File.WriteAllText(path,
        $"header_key = {Convert.ToHexString(HeaderKey)}\nkey_area_key_application_00 = {Convert.ToHexString(KeyAreaKey)}\n" +
        $"titlekek_00 = {Convert.ToHexString(TitleKek)}\n");

    /// <summary>The title.keys line for an NCA built with this rights ID: its key encrypted with titlekek_00.</summary>
    public string TitleKeyLine(byte[] rightsId, GameNca nca)
    {
        using var aes = Aes.Create();
        aes.Key = TitleKek;
        // Every section of an NCA shares one CTR key (see Build), so section 0's key stands for
        // the whole NCA. It is a single 16-byte block, so ECB needs no padding.
        return $"{Convert.ToHexString(rightsId)} = {Convert.ToHexString(aes.EncryptEcb(nca.Sections[0].Key, PaddingMode.None))}\n";
    }

    public static byte[] Nacp(string name, string developer, string version)
    {
        // Name goes at 0, developer at 0x200 and version at 0x3060. Nothing limits their length,
        // and text running past 0x4000 makes CopyTo throw.
        var nacp = new byte[0x4000];
        Encoding.UTF8.GetBytes(name).CopyTo(nacp, 0);
        Encoding.UTF8.GetBytes(developer).CopyTo(nacp, 0x200);
        Encoding.ASCII.GetBytes(version).CopyTo(nacp, 0x3060);
        return nacp;
    }

    /// <summary>A Program NCA: ExeFS (PFS0, SHA-256 hashed) in section 0, RomFS (IVFC) in section 1.</summary>
    public GameNca Program(ulong titleId, (string, byte[])[] exefs, (string, byte[])[] romfs, byte[]? rightsId = null) =>
        Build(0, titleId, rightsId, (1, Pfs0(exefs)), (0, RomFs(romfs)));

    public GameNca Control(ulong titleId, string name, string developer, string version, byte[] icon) =>
        Build(2, titleId, null, (0, RomFs(("control.nacp", Nacp(name, developer, version)), ("icon_AmericanEnglish.dat", icon))));

    /// <summary>
    /// The zeroed 0xC00-byte header is written first, so the first section starts at media unit 6
    /// (0xC00 / 0x200). FS headers sit at 0x400 + i * 0x200 inside it, so at most 4 sections fit; a
    /// fifth slice would run past 0xC00 and throw.
    /// </summary>
    GameNca Build(byte contentType, ulong titleId, byte[]? rightsId, params (byte FsType, byte[] Data)[] sections)
    {
        var header = new byte[0xC00];
        var body = new MemoryStream();
        body.Write(header);
        var ctrKey = RandomNumberGenerator.GetBytes(16);
        var list = new List<(long, long, byte[], ulong)>();
        for (int i = 0; i < sections.Length; i++)
        {
            var fs = header.AsSpan(0x400 + i * 0x200, 0x200);
            fs[0] = 2;
            fs[2] = sections[i].FsType;
            fs[4] = 3;
            var section = sections[i].FsType == 1 ? HashedPfs0(sections[i].Data, fs) : Ivfc(sections[i].Data, fs);
            // Each section gets its own upper counter half, so sections sharing ctrKey never reuse
            // a keystream. Section 0 gets 0x0000000100000000.
            ulong upper = (ulong)(i + 1) << 32;
            BinaryPrimitives.WriteUInt64LittleEndian(fs[0x140..], upper);
            long start = body.Length;
            body.Write(section);
            // Padding to 0x200 keeps every section start and end a whole media unit, as the header
            // fields below require.
            body.Write(new byte[Pad(body.Length, 0x200)]);
            // These are start and end in 0x200-byte media units, e.g. a section at 0xC00 ending at
            // 0x1400 gives 6 and 10.
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x240 + i * 0x10), (uint)(start / 0x200));
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x244 + i * 0x10), (uint)(body.Length / 0x200));
            list.Add((start, body.Length - start, ctrKey, upper));
        }
        Encoding.ASCII.GetBytes("NCA3").CopyTo(header, 0x200);
        header[0x205] = contentType;
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(0x208), (ulong)body.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(0x210), titleId);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x21C), 0x000C1100);
        // With no rights ID these 16 bytes stay zero.
        rightsId?.CopyTo(header, 0x230);
        using (var aes = Aes.Create())
        {
            aes.Key = KeyAreaKey;
            // The CTR key is stored ECB-encrypted under KeyAreaKey. For a rights-ID NCA,
            // TitleKeyLine supplies the same key under TitleKek.
            aes.EncryptEcb(ctrKey, PaddingMode.None).CopyTo(header, 0x320);
        }
        var plain = body.ToArray();
        // body copied the header while it was still all zeros, so the finished header has to be
        // laid over the plain image here.
        header.CopyTo(plain, 0);
        var encrypted = (byte[])plain.Clone();
        // The whole 0xC00 header is XTS-encrypted as six 0x200 sectors. Section bytes keep their
        // plain copy until the CTR pass below.
        EncryptXts(header).CopyTo(encrypted, 0);
        foreach (var (start, size, key, upper) in list)
            Ctr(key, upper, encrypted.AsSpan((int)start, (int)size), start);
        return new GameNca(encrypted, plain, list);
    }

    /// <summary>
    /// Returns the bytes needed to reach the next multiple, or 0 when already aligned. Example:
    /// Pad(0xC05, 0x200) = 0x1FB.
    /// </summary>
    static int Pad(long length, int alignment) => (int)((alignment - length % alignment) % alignment);

    /// <summary>Hash table (SHA-256 of each 0x1000 block) then the PFS0.</summary>
    static byte[] HashedPfs0(byte[] data, Span<byte> fs)
    {
        fs[3] = 2;
        var table = Enumerable.Range(0, (data.Length + 0xFFF) / 0x1000)
            .SelectMany(i => SHA256.HashData(data.AsSpan(i * 0x1000, Math.Min(0x1000, data.Length - i * 0x1000)))).ToArray();
        var info = fs[8..];
        // The master hash is the SHA-256 of the hash table as written, before it is padded.
        SHA256.HashData(table).CopyTo(info);
        BinaryPrimitives.WriteUInt32LittleEndian(info[0x20..], 0x1000);
        BinaryPrimitives.WriteUInt32LittleEndian(info[0x24..], 2);
        BinaryPrimitives.WriteUInt64LittleEndian(info[0x30..], (ulong)table.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(info[0x38..], 0x200);
        BinaryPrimitives.WriteUInt64LittleEndian(info[0x40..], (ulong)data.Length);
        return table.Concat(new byte[0x200 - table.Length]).Concat(data).ToArray();
    }

    /// <summary>IVFC with one hash level (of 0x1000 blocks, zero-padded) over the RomFS; master hash at 0xC0.</summary>
    static byte[] Ivfc(byte[] romfs, Span<byte> fs)
    {
        fs[3] = 3;
        // Each block is cut to 0x1000 bytes, and a short last block is zero-filled to full size
        // before hashing.
        byte[] Block(byte[] d, int i) => d.Skip(i * 0x1000).Take(0x1000).Concat(new byte[0x1000]).Take(0x1000).ToArray();
        var level0 = Enumerable.Range(0, (romfs.Length + 0xFFF) / 0x1000).SelectMany(i => SHA256.HashData(Block(romfs, i))).ToArray();
        var info = fs[8..];
        Encoding.ASCII.GetBytes("IVFC").CopyTo(info);
        BinaryPrimitives.WriteUInt32LittleEndian(info[8..], 0x20);
        BinaryPrimitives.WriteUInt32LittleEndian(info[12..], 3);
        // Level 0 is padded to 0x1000, so the RomFS starts on a block boundary. Example: 3 blocks
        // give 96 hash bytes and a RomFS at 0x1000.
        long romfsOffset = level0.Length + Pad(level0.Length, 0x1000);
        foreach (var (at, offset, size) in new[] { (0x10, 0L, (long)level0.Length), (0x28, romfsOffset, romfs.Length) })
        {
            BinaryPrimitives.WriteUInt64LittleEndian(info[at..], (ulong)offset);
            BinaryPrimitives.WriteUInt64LittleEndian(info[(at + 8)..], (ulong)size);
            // 12 is the exponent of the 0x1000 block size used above (1 << 12).
            BinaryPrimitives.WriteUInt32LittleEndian(info[(at + 16)..], 12);
        }
        // The master hash covers only the first 0x1000 bytes of level 0. That is 128 hashes, so
        // only up to 0x80000 bytes of RomFS.
        SHA256.HashData(Block(level0, 0)).CopyTo(info[0xC0..]);
        return level0.Concat(new byte[romfsOffset - level0.Length]).Concat(romfs).ToArray();
    }

    /// <summary>
    /// XTS with 0x200-byte sectors. The length must be a multiple of 0x200; a trailing partial
    /// sector would stay zero in the output.
    /// </summary>
    byte[] EncryptXts(byte[] header)
    {
        using var dataKey = Aes.Create();
        dataKey.Key = HeaderKey[..16];
        using var tweakKey = Aes.Create();
        tweakKey.Key = HeaderKey[16..];
        var output = new byte[header.Length];
        for (int sector = 0; sector < header.Length / 0x200; sector++)
        {
            var tweak = new byte[16];
            // The sector number is stored big-endian in the last 8 bytes of the tweak, and the
            // first 8 stay zero.
            BinaryPrimitives.WriteUInt64BigEndian(tweak.AsSpan(8), (ulong)sector);
            var t = tweakKey.EncryptEcb(tweak, PaddingMode.None);
            for (int at = sector * 0x200; at < (sector + 1) * 0x200; at += 16)
            {
                var block = header.AsSpan(at, 16).ToArray();
                for (int i = 0; i < 16; i++) block[i] ^= t[i];
                block = dataKey.EncryptEcb(block, PaddingMode.None);
                for (int i = 0; i < 16; i++) output[at + i] = (byte)(block[i] ^ t[i]);
                int carry = 0;
                // This multiplies the tweak by x in GF(2^128). Bytes are taken little-endian, and
                // a bit carried out of the top folds back in as 0x87.
                for (int i = 0; i < 16; i++) { int next = t[i] >> 7; t[i] = (byte)((t[i] << 1) | carry); carry = next; }
                if (carry != 0) t[0] ^= 0x87;
            }
        }
        return output;
    }

    /// <summary>
    /// The counter is the upper half big-endian, then (offset + i) / 16 big-endian. offset must be
    /// 16-aligned and data a whole number of 16-byte blocks, or the counter writes and unpadded ECB
    /// throw. Example: a section at 0xC00 starts with a lower half of 0xC0.
    /// </summary>
    static void Ctr(byte[] key, ulong upper, Span<byte> data, long offset)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        var counters = new byte[data.Length];
        for (int i = 0; i < data.Length; i += 16)
        {
            BinaryPrimitives.WriteUInt64BigEndian(counters.AsSpan(i), upper);
            BinaryPrimitives.WriteUInt64BigEndian(counters.AsSpan(i + 8), (ulong)((offset + i) / 16));
        }
        var keystream = aes.EncryptEcb(counters, PaddingMode.None);
        for (int i = 0; i < data.Length; i++) data[i] ^= keystream[i];
    }

    public static byte[] Pfs0(params (string Name, byte[] Data)[] files) => Partition("PFS0", 0x18, files);
    public static byte[] Hfs0(params (string Name, byte[] Data)[] files) => Partition("HFS0", 0x40, files);

    /// <summary>
    /// Entry offsets are relative to the start of file data, and name offsets are relative to the
    /// string table. The string table is not padded. With no files only the 16-byte header is
    /// written, which is how Xci gets its empty partitions.
    /// </summary>
    static byte[] Partition(string magic, int entrySize, (string Name, byte[] Data)[] files)
    {
        var names = new MemoryStream();
        var entries = new byte[files.Length * entrySize];
        long offset = 0;
        for (int i = 0; i < files.Length; i++)
        {
            var entry = entries.AsSpan(i * entrySize);
            BinaryPrimitives.WriteUInt64LittleEndian(entry, (ulong)offset);
            BinaryPrimitives.WriteUInt64LittleEndian(entry[8..], (ulong)files[i].Data.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(entry[16..], (uint)names.Length);
            if (entrySize == 0x40)
            {
                // HFS0 entries also record a hashed region of the first min(0x200, size) bytes and
                // its SHA-256.
                BinaryPrimitives.WriteUInt32LittleEndian(entry[20..], (uint)Math.Min(0x200, files[i].Data.Length));
                SHA256.HashData(files[i].Data.AsSpan(0, Math.Min(0x200, files[i].Data.Length))).CopyTo(entry[32..]);
            }
            names.Write(Encoding.UTF8.GetBytes(files[i].Name + "\0"));
            offset += files[i].Data.Length;
        }
        var output = new MemoryStream();
        output.Write(Encoding.ASCII.GetBytes(magic));
        output.Write(BitConverter.GetBytes(files.Length));
        output.Write(BitConverter.GetBytes((int)names.Length));
        output.Write(new byte[4]);
        output.Write(entries);
        output.Write(names.ToArray());
        foreach (var file in files) output.Write(file.Data);
        return output.ToArray();
    }

    /// <summary>A RomFS holding files at slash-separated paths, nested folders included.</summary>
    public static byte[] RomFs(params (string Path, byte[] Data)[] files)
    {
        const uint None = 0xFFFFFFFF;
        var dirs = new List<string> { "" };
        foreach (var (path, _) in files)
            for (int i = path.IndexOf('/'); i >= 0; i = path.IndexOf('/', i + 1))
                if (!dirs.Contains(path[..i])) dirs.Add(path[..i]);
        string Parent(string p) => p.Contains('/') ? p[..p.LastIndexOf('/')] : "";
        byte[] Name(string p) => p.Length == 0 ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(p[(p.LastIndexOf('/') + 1)..]);
        int Size(string p, int fixedSize) => fixedSize + Name(p).Length + Pad(Name(p).Length, 4);
        var dirOffsets = new Dictionary<string, uint>();
        uint at = 0;
        foreach (var d in dirs) { dirOffsets[d] = at; at += (uint)Size(d, 0x18); }
        var fileOffsets = new uint[files.Length];
        at = 0;
        for (int i = 0; i < files.Length; i++) { fileOffsets[i] = at; at += (uint)Size(files[i].Path, 0x20); }

        var dirMeta = new MemoryStream();
        var w = new BinaryWriter(dirMeta);
        foreach (var d in dirs)
        {
            // Siblings follow the order of dirs, and files follow the order of the files array.
            // The root is left out, so it never gets a next sibling.
            var siblings = dirs.Where(o => o != "" && Parent(o) == Parent(d)).ToList();
            int me = siblings.IndexOf(d);
            w.Write(dirOffsets[Parent(d)]);
            w.Write(d != "" && me + 1 < siblings.Count ? dirOffsets[siblings[me + 1]] : None);
            w.Write(dirs.FirstOrDefault(o => o != "" && Parent(o) == d) is { } child ? dirOffsets[child] : None);
            int firstFile = Array.FindIndex(files, f => Parent(f.Path) == d);
            w.Write(firstFile >= 0 ? fileOffsets[firstFile] : None);
            // The hash tables are one empty bucket each, so every hash-chain link is None. Entries
            // can be reached only through the tree links.
            w.Write(None);
            w.Write(Name(d).Length);
            w.Write(Name(d));
            w.Write(new byte[Pad(Name(d).Length, 4)]);
        }
        var fileMeta = new MemoryStream();
        w = new BinaryWriter(fileMeta);
        long dataAt = 0;
        for (int i = 0; i < files.Length; i++)
        {
            int next = Array.FindIndex(files, i + 1, f => Parent(f.Path) == Parent(files[i].Path));
            w.Write(dirOffsets[Parent(files[i].Path)]);
            w.Write(next >= 0 ? fileOffsets[next] : None);
            w.Write(dataAt);
            w.Write((long)files[i].Data.Length);
            w.Write(None);
            w.Write(Name(files[i].Path).Length);
            w.Write(Name(files[i].Path));
            w.Write(new byte[Pad(Name(files[i].Path).Length, 4)]);
            // File data offsets are relative to dataStart, and each file is padded to 16 bytes.
            dataAt += files[i].Data.Length + Pad(files[i].Data.Length, 16);
        }
        // The 0x50-byte header comes first, then a 4-byte directory hash table, directory entries,
        // a 4-byte file hash table and file entries. Data is aligned to 16.
        long dirMetaAt = 0x50 + 4, fileMetaAt = dirMetaAt + dirMeta.Length + 4, dataStart = fileMetaAt + fileMeta.Length;
        dataStart += Pad(dataStart, 16);
        var output = new MemoryStream();
        w = new BinaryWriter(output);
        foreach (var v in new[] { 0x50L, 0x50, 4, dirMetaAt, dirMeta.Length, dirMetaAt + dirMeta.Length, 4, fileMetaAt, fileMeta.Length, dataStart })
            w.Write(v);
        w.Write(None);
        w.Write(dirMeta.ToArray());
        w.Write(None);
        w.Write(fileMeta.ToArray());
        w.Write(new byte[dataStart - output.Length]);
        foreach (var (_, data) in files) { w.Write(data); w.Write(new byte[Pad(data.Length, 16)]); }
        return output.ToArray();
    }

    /// <summary>
    /// The image is a 0x200-byte header followed by the root HFS0. The update and normal partitions
    /// are empty, and the given files form the secure partition.
    /// </summary>
    public static byte[] Xci(params (string Name, byte[] Data)[] secure)
    {
        var root = Hfs0(("update", Hfs0()), ("normal", Hfs0()), ("secure", Hfs0(secure)));
        var image = new byte[0x200 + root.Length];
        Encoding.ASCII.GetBytes("HEAD").CopyTo(image, 0x100);
        BinaryPrimitives.WriteUInt64LittleEndian(image.AsSpan(0x130), 0x200);
        BinaryPrimitives.WriteUInt64LittleEndian(image.AsSpan(0x138), 0x200);
        root.CopyTo(image, 0x200);
        return image;
    }

    /// <summary>An NCZ of the NCA: solid (one zstd stream) or in blocks of 0x1000.</summary>
    public static byte[] Ncz(GameNca nca, bool blocks)
    {
        var output = new MemoryStream();
        // The first 0x4000 bytes are copied still encrypted, so the NCA must be at least that
        // long. Everything after them is stored as plaintext.
        output.Write(nca.Encrypted, 0, 0x4000);
        output.Write(Encoding.ASCII.GetBytes("NCZSECTN"));
        output.Write(BitConverter.GetBytes((long)nca.Sections.Count));
        foreach (var (offset, size, key, upper) in nca.Sections)
        {
            output.Write(BitConverter.GetBytes(offset));
            output.Write(BitConverter.GetBytes(size));
            output.Write(BitConverter.GetBytes(3L));
            output.Write(new byte[8]);
            output.Write(key);
            var counter = new byte[16];
            // Only the upper counter half is stored; the lower 8 bytes stay zero.
            BinaryPrimitives.WriteUInt64BigEndian(counter, upper);
            output.Write(counter);
        }
        var body = nca.Plain[0x4000..];
        using var zstd = new Compressor();
        if (!blocks)
        {
            output.Write(zstd.Wrap(body));
            return output.ToArray();
        }
        // A chunk is kept compressed only when that makes it smaller, otherwise it is stored raw.
        // The last chunk may be shorter than 0x1000.
        var chunks = body.Chunk(0x1000).Select(c => zstd.Wrap(c).ToArray() is var z && z.Length < c.Length ? z : c).ToList();
        output.Write(Encoding.ASCII.GetBytes("NCZBLOCK"));
        // 12 matches the 0x1000 chunk size (1 << 12).
        output.Write(new byte[] { 2, 1, 0, 12 });
        output.Write(BitConverter.GetBytes(chunks.Count));
        output.Write(BitConverter.GetBytes((long)body.Length));
        foreach (var c in chunks) output.Write(BitConverter.GetBytes(c.Length));
        foreach (var c in chunks) output.Write(c);
        return output.ToArray();
    }

    /// <summary>A RAR 4 archive of stored files.</summary>
    public static byte[] Rar(params (string Name, byte[] Data)[] files)
    {
        var output = new MemoryStream();
        output.Write(new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 });
        void Block(byte type, ushort flags, byte[] rest)
        {
            var head = new byte[5 + rest.Length];
            head[0] = type;
            BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(1), flags);
            // The size field counts the 2-byte CRC as well as the header. The CRC is the low 16
            // bits of CRC-32 over the header without itself.
            BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(3), (ushort)(2 + head.Length));
            rest.CopyTo(head, 5);
            output.Write(BitConverter.GetBytes((ushort)Crc32(head)));
            output.Write(head);
        }
        Block(0x73, 0, new byte[6]);
        foreach (var (name, data) in files)
        {
            // Paths are stored with backslashes.
            var nameBytes = Encoding.UTF8.GetBytes(name.Replace('/', '\\'));
            var rest = new byte[25 + nameBytes.Length];
            BinaryPrimitives.WriteInt32LittleEndian(rest, data.Length);
            // Packed and unpacked sizes are equal because the data follows uncompressed. Int32
            // sizes limit a file to under 2 GiB.
            BinaryPrimitives.WriteInt32LittleEndian(rest.AsSpan(4), data.Length);
            rest[8] = 2;
            BinaryPrimitives.WriteUInt32LittleEndian(rest.AsSpan(9), Crc32(data));
            BinaryPrimitives.WriteUInt32LittleEndian(rest.AsSpan(13), 0x5A210000);
            rest[17] = 20;
            rest[18] = 0x30;
            BinaryPrimitives.WriteUInt16LittleEndian(rest.AsSpan(19), (ushort)nameBytes.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(rest.AsSpan(21), 0x20);
            nameBytes.CopyTo(rest, 25);
            Block(0x74, 0x8000, rest);
            output.Write(data);
        }
        Block(0x7B, 0x4000, Array.Empty<byte>());
        return output.ToArray();
    }

    /// <summary>
    /// Reflected CRC-32 with polynomial 0xEDB88320, initial value and final XOR 0xFFFFFFFF.
    /// "123456789" gives 0xCBF43926.
    /// </summary>
    static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return ~crc;
    }
}
