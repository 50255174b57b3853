using LibHac.Common;
using LibHac.Fs;
using LibHac.Fs.Fsa;
using LibHac.FsSystem;
using LibHac.Tools.FsSystem;
using Microsoft.Maui.Controls;
using StandIn;
using SwitchToolkit.Services;
using static SwitchToolkit.Tests.TestApp;

namespace SwitchToolkit.Tests;

public class ToolPageTests
{
    static Dictionary<string, byte[]> FilesOf(string nspPath)
    {
        using var storage = new LocalStorage(nspPath, FileAccess.Read);
        var pfs = new PartitionFileSystem();
        pfs.Initialize(storage).ThrowIfFailure();
        return pfs.EnumerateEntries().ToDictionary(e => e.Name, e =>
        {
            using var file = new UniqueRef<IFile>();
            pfs.OpenFile(ref file.Ref, e.FullPath.ToU8Span(), OpenMode.Read).ThrowIfFailure();
            using var data = new MemoryStream();
            file.Get.AsStream().CopyTo(data);
            return data.ToArray();
        });
    }

    [Fact]
    public void SettingsLoadsKeysThenRenameUsesMetadata()
    {
        Reset();
        var good = Path.Combine(Storage, "prod.keys");
        Keys.WriteProdKeys(good);
        var bad = Write("bad.keys", "header_key = xyz\n"u8.ToArray());
        Screen.Go("SettingsPage");
        Pick("🔑 Load prod.keys", bad);
        WaitFor("❌ Failed to load keys");
        Pick("🔑 Load prod.keys", good);
        WaitFor("✅ Keys loaded successfully");

        var other = new Content();
        Write("game.nsp", Nsp(Control, Program));
        Write("other.nsp", Content.Pfs0(("c.nca", other.Control(1, "Other", "X", "1", new byte[1]).Encrypted)));
        Screen.Go("//home/FileManagerPage");
        Tap("⋮", "game.nsp", "✏\uFE0F Rename from Metadata");
        WaitFor("File renamed to:");
        Assert.True(File.Exists(Path.Combine(Download, $"My Game - Deluxe[{TitleId:X16}][v1.2.3].nsp")));
        Tap("⋮", "other.nsp", "✏\uFE0F Rename from Metadata");
        WaitFor("Make sure prod.keys are configured in Settings");
        Assert.True(File.Exists(Path.Combine(Download, "other.nsp")));
    }

    [Fact]
    public void SettingsSetsTheLibraryFolderFromThePickedTree()
    {
        Reset();
        var games = Path.Combine(Storage, "Games");
        Directory.CreateDirectory(games);
        File.WriteAllBytes(Path.Combine(games, "picked.nsp"), new byte[1]);
        Screen.Go("SettingsPage");
        Pick("📂 Choose Library Folder", games);
        WaitFor($"Library: {games}");
        Assert.Equal(games, AndroidDevice.Run(() => Microsoft.Maui.Storage.Preferences.Get("library_path", "")));
        Screen.Go("//home/FileManagerPage");
        Screen.Tap("📚 Library");
        WaitFor("picked.nsp");
        AndroidDevice.Run(() => Microsoft.Maui.Storage.Preferences.Remove("library_path"));
    }

    [Fact]
    public void TitleKeysReachTheNcaDecryption()
    {
        Reset();
        LoadKeys();
        var rightsId = Random(16);
        var nca = Keys.Program(TitleId, new[] { ("main", Main) }, new[] { ("data/level1.bin", Level1) }, rightsId);
        Write("tk.nsp", Content.Pfs0(("p.nca", nca.Encrypted)));
        var titleKeys = Write("title.keys", System.Text.Encoding.ASCII.GetBytes(Keys.TitleKeyLine(rightsId, nca)));
        Screen.Go("//home/FileManagerPage");
        Tap("⋮", "tk.nsp", "🔧 Open in LibHac");
        WaitFor("Loaded: tk.nsp");
        Screen.Tap("📁 Extract RomFS");
        WaitFor($"Missing key: title key for rights ID {Convert.ToHexString(rightsId)}");

        Screen.Go("TitleKeyManagerPage");
        Pick("🔑 Load title.keys", titleKeys);
        WaitFor("✅ Title keys loaded successfully");
        Screen.Back();
        Screen.Tap("📁 Extract RomFS");
        WaitFor("✅ Extracted 1 files successfully");
        Assert.Equal(Level1, File.ReadAllBytes(Path.Combine(Download, "tk_romfs", "data", "level1.bin")));
    }

    [Fact]
    public void NcaFsExtractorWritesEverySection()
    {
        Reset();
        LoadKeys();
        var nca = Write("program.nca", Program.Encrypted);
        Screen.Go("NcaFsExtractorPage");
        Pick("📁 Select NCA File", nca);
        WaitFor("Loaded: program.nca");
        Screen.Tap("📦 Extract All Sections");
        WaitFor("✅ Extracted 4 files successfully");
        Assert.Equal(Level1, File.ReadAllBytes(Path.Combine(Download, "program", "romfs", "data", "level1.bin")));
        Assert.Equal(Main, File.ReadAllBytes(Path.Combine(Download, "program", "exefs", "main")));
    }

    [Fact]
    public void LibHacPageRunsEachOperation()
    {
        Reset();
        LoadKeys();
        var nca = Write("program.nca", Program.Encrypted);
        var control = Write("control.nca", Control.Encrypted);
        Write("game.nsp", Nsp(Control, Program));
        Write("game.xci", Content.Xci(("p.nca", Program.Encrypted), ("c.nca", Control.Encrypted)));

        Screen.Go($"//home/LibHacPage?file={Uri.EscapeDataString(nca)}");
        Screen.Tap("🔍 View Header");
        WaitFor($"Title ID: {TitleId:X16}");
        Assert.Contains("Content Type: Program", Shown);

        Screen.Go("//home/FileManagerPage");
        Tap("⋮", "game.nsp", "🔧 Open in LibHac");
        WaitFor("Loaded: game.nsp");
        Screen.Tap("📋 List NCAs");
        WaitFor("✓ Found 2 NCA files");
        Assert.Contains("0c.nca", Shown);
        Screen.Tap("📁 Extract RomFS");
        WaitFor("✅ Extracted 2 files successfully");
        Assert.Equal(Level1, File.ReadAllBytes(Path.Combine(Download, "game_romfs", "data", "level1.bin")));
        Screen.Tap("⚙️ Extract ExeFS");
        WaitFor("✅ Extracted 2 files successfully");
        Assert.Equal(Main, File.ReadAllBytes(Path.Combine(Download, "game_exefs", "main")));

        Screen.Go($"//home/LibHacPage?file={Uri.EscapeDataString(Path.Combine(Download, "game.xci"))}");
        Screen.Tap("⚙️ Extract ExeFS");
        WaitFor("✅ Extracted 2 files successfully");
        Assert.Equal(Main, File.ReadAllBytes(Path.Combine(Download, "game_exefs", "main")));

        Screen.Go($"//home/LibHacPage?file={Uri.EscapeDataString(control)}");
        Screen.Tap("⚙️ Extract ExeFS");
        WaitFor("❌ NCA does not contain an ExeFS section");
    }

    [Fact]
    public void DecompressesNszBackToTheNsp()
    {
        Reset();
        var tik = TestApp.Random(0x2C0);
        var nsp = Write("orig.nsp", Content.Pfs0(("p.nca", Program.Encrypted), ("c.nca", Control.Encrypted), ("t.tik", tik)));
        var nsz = Write("game.nsz", Content.Pfs0(("p.ncz", Content.Ncz(Program, blocks: false)), ("c.ncz", Content.Ncz(Control, blocks: true)), ("t.tik", tik)));
        var statuses = new List<string>();
        var output = Path.Combine(Download, "direct.nsp");
        new NszService(statuses.Add).DecompressNszToNsp(nsz, output);
        var expected = FilesOf(nsp);
        Assert.Equal(expected, FilesOf(output));
        Assert.Contains("🔓 Decompressing p.ncz...", statuses);

        var badNcz = Content.Ncz(Control, blocks: true);
        badNcz[0x4000] = (byte)'X';
        Assert.ThrowsAny<Exception>(() => new NszService(statuses.Add).DecompressNszToNsp(Write("bad.nsz", Content.Pfs0(("c.ncz", badNcz))), output));
        Assert.ThrowsAny<Exception>(() => new NszService(statuses.Add).DecompressNszToNsp(Write("text.nsz", new byte[100]), output));

        Screen.Go("FileManagerPage");
        Tap("⋮", "game.nsz", "🔓 Decompress NSZ");
        WaitFor("Decompressed to:");
        Assert.Equal(expected, FilesOf(Path.Combine(Download, "game.nsp")));
        Screen.Tap("Continue");
        Tap("⋮", "text.nsz", "🔓 Decompress NSZ");
        WaitFor("Failed to decompress:");
    }

    static void Pick(string button, string path)
    {
        AndroidDevice.Picks.Enqueue(path);
        Screen.Tap(button);
    }

    [Fact]
    public void MergesBaseUpdateAndDlc()
    {
        Reset();
        byte[] a = { 1 }, b1 = { 2 }, b2 = { 3, 3 }, c = { 4 }, d1 = { 5 }, d2 = { 6 };
        var baseNsp = Write("in/Game [v0].nsp", Content.Pfs0(("a.nca", a), ("b.nca", b1)));
        var update = Write("in/Game [v65536].nsp", Content.Pfs0(("b.nca", b2), ("c.nca", c)));
        var dlc1 = Write("in/dlc1.nsp", Content.Pfs0(("d1.nca", d1)));
        var dlc2 = Write("in/dlc2.nsp", Content.Pfs0(("d2.nca", d2)));
        Screen.Go("MergeNspPage");
        Pick("📂 Select Base NSP", baseNsp);
        Pick("📂 Select Update NSP", update);
        WaitFor("Output version set to v65536");
        Tap("🔗 Merge", null, "Yes");
        WaitFor("NSP merged successfully");
        Assert.Equal(new Dictionary<string, byte[]> { ["a.nca"] = a, ["b.nca"] = b2, ["c.nca"] = c },
            FilesOf(Path.Combine(Download, "Game [v65536]_merged.nsp")));

        Pick("📂 Select Base NSP", baseNsp);
        Pick("📂 Select Update NSP", update);
        Pick("➕ Add DLC", dlc1);
        Pick("➕ Add DLC", dlc2);
        Screen.Type("merged_output.nsp", "all");
        Tap("🔗 Merge", null, "Yes");
        WaitFor("NSP merged successfully");
        Assert.Equal(new Dictionary<string, byte[]> { ["a.nca"] = a, ["b.nca"] = b2, ["c.nca"] = c, ["d1.nca"] = d1, ["d2.nca"] = d2 },
            FilesOf(Path.Combine(Download, "all.nsp")));

        Pick("📂 Select Base NSP", Write("in/notpfs.nsp", new byte[64]));
        Pick("📂 Select Update NSP", update);
        Screen.Tap("🔗 Merge");
        WaitFor("Merge failed: Invalid NSP file");
        Assert.DoesNotContain("(disabled)", Shown);
        Screen.Type("merged_output.nsp", " ");
        Screen.Tap("🔗 Merge");
        WaitFor("Please enter an output filename");
    }
}
