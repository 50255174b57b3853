using Android.App;
using Android.Content;
using Android.Content.PM;
using LibHac;
using LibHac.FsSystem;
using LibHac.Tools.FsSystem.NcaUtils;
using Microsoft.Maui.Storage;
using StandIn;
using SwitchToolkit.Models;
using SwitchToolkit.Services;
using static SwitchToolkit.Tests.TestApp;

namespace SwitchToolkit.Tests;

/// <summary>
/// The test is its own logger, so the asserts can look for lines in _log. Progress messages are
/// dropped.
/// </summary>
public class ServiceTests : FileOperationService.ILogger, NcaExtractionService.ILogger, NcaExtractionService.IProgressReporter
{
    readonly List<string> _log = new();
    public void Log(string message) => _log.Add(message);
    public void UpdateProgress(string message) { }

    static async Task<KeyManagementService> KeysOf(Content content)
    {
        // A fresh file name for each call, so repeated loads never read one another's file.
        var path = Path.Combine(Storage, $"{Guid.NewGuid():N}.keys");
        content.WriteProdKeys(path);
        var keys = new KeyManagementService();
        Assert.True((await keys.LoadKeysFromFileAsync(path)).Success);
        return keys;
    }

    [Fact]
    public async Task KeyFilesLoadOrFail()
    {
        var keys = await KeysOf(Keys);
        Assert.Equal(Keys.HeaderKey, keys.KeySet.HeaderKey.Data);
        // KeyAreaKeys[0][0] is where key_area_key_application_00 lands.
        Assert.Equal(Keys.KeyAreaKey, keys.KeySet.KeyAreaKeys[0][0].Data);
        var bad = Path.Combine(Storage, "bad.keys");
        File.WriteAllText(bad, "header_key = nothex\n");
        Assert.StartsWith("Failed to load keys", (await keys.LoadKeysFromFileAsync(bad)).Message);
        // The text is valid hex but too short for a 32-byte key, which must also fail.
        File.WriteAllText(bad, "header_key = 0011\n");
        Assert.False((await keys.LoadKeysFromFileAsync(bad)).Success);
        Assert.False((await keys.LoadKeysFromFileAsync(Path.Combine(Storage, "missing.keys"))).Success);

        var titleKeys = Path.Combine(Storage, "title.keys");
        File.WriteAllText(titleKeys, "0011 = 22\n");
        Assert.StartsWith("Failed to load title keys", (await keys.LoadTitleKeysFromFileAsync(titleKeys)).Message);
    }

    [Fact]
    public async Task OpensEachFileTypeAndManagesTheCache()
    {
        Reset();
        var keys = (await KeysOf(Keys)).KeySet;
        var cache = Path.Combine(Storage, "cache", "nested");
        var service = new FileOperationService(this, Path.Combine(Storage, "cache"));
        var nca = Write("p.nca", Program.Encrypted);
        var nsp = Write("g.nsp", Nsp(Program, Control));
        var xci = Write("g.xci", Content.Xci(("p.nca", Program.Encrypted)));
        var nsz = Write("g.nsz", Content.Pfs0(("p.ncz", Content.Ncz(Program, blocks: false))));
        var txt = Write("g.txt", new byte[4]);

        Assert.Equal(FileOperationService.FileType.Nca, (await service.OpenFileAsync(nca, keys)).Data!.Type);
        Assert.Contains($"  Title ID: {TitleId:X16}", _log);
        Assert.Equal(FileOperationService.FileType.Nsp, (await service.OpenFileAsync(nsp, keys)).Data!.Type);
        Assert.Contains("  Contains 2 NCA files", _log);
        Assert.Equal(FileOperationService.FileType.Xci, (await service.OpenFileAsync(xci, keys)).Data!.Type);
        // Xci always includes an update partition, even an empty one, so this is True.
        Assert.Contains("  Has Update: True", _log);
        Assert.Equal(FileOperationService.FileType.Nsz, (await service.OpenFileAsync(nsz, keys)).Data!.Type);
        Assert.Equal("Unsupported file type: .txt", (await service.OpenFileAsync(txt, keys)).Message);
        // Without a header key the NCA cannot be opened.
        Assert.False((await service.OpenFileAsync(nca, new LibHac.Common.Keys.KeySet())).Success);

        Directory.CreateDirectory(cache);
        File.WriteAllBytes(Path.Combine(cache, "a"), new byte[100]);
        File.WriteAllBytes(Path.Combine(Storage, "cache", "b"), new byte[50]);
        // The nested file is counted too: 100 + 50 = 150. Clearing then also removes the nested
        // folder.
        Assert.Equal(150, await service.GetCacheSizeAsync());
        Assert.Equal("Cleared 2 files", (await service.ClearCacheAsync()).Message);
        Assert.Equal(0, await service.GetCacheSizeAsync());
        Assert.False(Directory.Exists(cache));
    }

    [Fact]
    public async Task ProcessesPfs0AndHfs0Nsps()
    {
        Reset();
        var service = new NspProcessorService();
        var pfs0 = Write("a.nsp", Content.Pfs0(("x.nca", new byte[1024]), ("y.tik", new byte[10])));
        var hfs0 = Write("b.nsp", Content.Hfs0(("z.nca", new byte[512])));
        // 64 zero bytes match neither PFS0 nor HFS0.
        var neither = Write("c.nsp", new byte[64]);

        var info = await service.ProcessNspAsync(pfs0);
        Assert.Equal((2, 1), (info.FileCount, info.NcaCount));
        // 1024 bytes show as "1 KB", and only .nca entries count as NCAs.
        Assert.Contains("  [NCA] x.nca (1 KB)", info.FormatForDisplay());
        Assert.Equal(512, (await service.ProcessNspAsync(hfs0)).Files.Single().Size);
        Assert.Equal(new[] { "z.nca" }, service.ListFiles(hfs0));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ProcessNspAsync(neither));
        Assert.StartsWith("Failed to process NSP file", error.Message);
        Assert.Null(service.OpenNsp(neither));
        Assert.Empty(service.ListFiles(neither));
    }

    class Recorder : IProgress<ProgressInfo>
    {
        public readonly List<ProgressInfo> Reports = new();
        public void Report(ProgressInfo value) => Reports.Add(value);
    }

    [Fact]
    public async Task ScansSearchesAndDeletesTheLibrary()
    {
        Reset();
        var library = Path.Combine(Download, "lib");
        Write("lib/b.nsp", Nsp(Program, Control));
        Write("lib/sub/a.nsz", new byte[10]);
        Write("lib/c.zip", new byte[20]);
        AndroidDevice.Run(() => Preferences.Set("library_path", library));
        var service = new LibraryService(new MetadataService((await KeysOf(Keys)).KeySet, new Horizon(new HorizonConfiguration())));
        // Removed before the scan, so the test relies on the service keeping the path it saw when
        // constructed.
        AndroidDevice.Run(() => Preferences.Remove("library_path"));
        var progress = new Recorder();

        var games = await service.ScanLibraryAsync(progress);
        Assert.Equal(new[] { "a.nsz", "c.zip", "b.nsp" }, games.Select(g => g.FileName));
        var game = games[2];
        Assert.Equal(("My Game: Deluxe", TitleId.ToString("X16"), "Some Studio", "1.2.3"), (game.TitleName, game.TitleId, game.Developer, game.Version));
        Assert.NotNull(game.IconData);
        // Reports count files, not bytes: one report per file out of 3.
        Assert.Equal(new[] { 1L, 2, 3 }, progress.Reports.Select(r => r.BytesProcessed));
        Assert.All(progress.Reports, r => Assert.Equal(3, r.TotalBytes));
        Assert.Equal(new[] { game }, service.SearchGames(games, "DELUXE"));
        // The match here comes from the hex title ID; the search ignores case, and a blank query
        // returns every game.
        Assert.Equal(new[] { game }, service.SearchGames(games, "abcd"));
        Assert.Equal(3, service.SearchGames(games, " ").Count);
        Assert.Equal((3, games.Sum(g => g.FileSizeBytes)), service.GetLibraryStats(games));
        Assert.True((await service.DeleteGameAsync(game)).Success);
        Assert.False(File.Exists(game.FilePath));
    }

    [Fact]
    public async Task SectionsFailWithoutTheirKeyOrOnABadHash()
    {
        Reset();
        var service = new NcaExtractionService(this, this);
        var headerOnly = new LibHac.Common.Keys.KeySet();
        Keys.HeaderKey.CopyTo(headerOnly.HeaderKey.Data, 0);
        using var storage = new LocalStorage(Write("p.nca", Program.Encrypted), FileAccess.Read);
        // The header key alone opens the header, but the section key still needs the key area key.
        var result = await service.ExtractRomFsAsync(new Nca(headerOnly, storage), Path.Combine(Download, "out"));
        Assert.Equal("RomFS extraction failed: Missing key: key_area_key_application_00", result.Message);

        var corrupt = (byte[])Program.Encrypted.Clone();
        // Section 1 is the RomFS. Its level-0 hashes fit within the first 0x1000 bytes, so this
        // byte lies in RomFS block 0. Flipping a CTR ciphertext bit flips the same plaintext bit.
        corrupt[Program.Sections[1].Offset + 0x1000 + 100] ^= 1;
        var keys = (await KeysOf(Keys)).KeySet;
        using var corruptStorage = new LocalStorage(Write("bad.nca", corrupt), FileAccess.Read);
        result = await service.ExtractRomFsAsync(new Nca(keys, corruptStorage), Path.Combine(Download, "out"));
        Assert.StartsWith("RomFS extraction failed: Hash mismatch in section 1", result.Message);
        // The ExeFS in section 0 is untouched, so it still extracts.
        Assert.True((await service.ExtractExeFsAsync(new Nca(keys, corruptStorage), Path.Combine(Download, "exefs"))).Success);
    }

    [Fact]
    public void EmulatorServiceFindsAndLaunchesEmulators()
    {
        Reset();
        AndroidDevice.InstalledPackages.Clear();
        AndroidDevice.InstalledPackages.AddRange(new[]
        {
            new ApplicationInfo { PackageName = "org.ryujinx.android", Label = "Ryujinx", Actions = new[] { Intent.ActionView } },
            new ApplicationInfo { PackageName = "emu.skyline", Label = "Skyline", Actions = new[] { Intent.ActionSend } },
            new ApplicationInfo { PackageName = "com.android.settings", Label = "Settings", Flags = ApplicationInfoFlags.System },
            new ApplicationInfo { PackageName = "com.example.notes", Label = "Notes" },
            new ApplicationInfo { PackageName = "com.switchtoolkit.app", Label = "Switch Toolkit" },
        });
        var game = Write("game.nsp", new byte[8]);
        var service = new EmulatorService();

        Assert.Equal(new[] { "Ryujinx", "Skyline" }, service.GetInstalledEmulators().Select(e => e.DisplayName));
        // System apps and this app's own package are left out of the app list.
        Assert.Equal(new[] { "Notes", "Ryujinx", "Skyline" }, service.GetAllInstalledApps().Select(a => a.DisplayName));
        Assert.True(service.LaunchGameInEmulator("org.ryujinx.android", game));
        var view = AndroidDevice.StartedIntents.Last();
        // A game under Download is passed as a content URI from the app's file provider, with the
        // action the emulator declares.
        Assert.Equal((Intent.ActionView, "content://com.switchtoolkit.app.fileprovider/external/Download/game.nsp"), (view.Action, view.Data?.ToString()));
        Assert.True(service.LaunchGameInEmulator("emu.skyline", game));
        Assert.Equal(Intent.ActionSend, AndroidDevice.StartedIntents.Last().Action);
        Assert.False(service.LaunchGameInEmulator("com.example.notes", game));
        // A game outside the shared storage cannot be handed over.
        Assert.False(service.LaunchGameInEmulator("org.ryujinx.android", "/elsewhere/game.nsp"));
        Assert.True(service.LaunchEmulator("emu.skyline"));
        Assert.Equal((Intent.ActionMain, "emu.skyline"), (AndroidDevice.StartedIntents.Last().Action, AndroidDevice.StartedIntents.Last().Package));
        Assert.False(service.LaunchEmulator("org.yuzu.yuzu_emu"));
    }

    [Fact]
    public void FilePickerServiceMapsPickedUris()
    {
        Reset();
        var service = new FilePickerService();
        var folder = Path.Combine(Storage, "Game files");
        AndroidDevice.Picks.Enqueue(folder);
        Assert.Equal(folder, AndroidDevice.Run(() => service.PickFolderAsync()).Result);
        AndroidDevice.Picks.Enqueue(Path.Combine(Download, "a b.nsp"));
        Assert.Equal(Path.Combine(Download, "a b.nsp"), AndroidDevice.Run(() => service.PickNspFileAsync()).Result);
        // With no pick queued, single picks give null and multiple picks give an empty list.
        Assert.Null(AndroidDevice.Run(() => service.PickNspFileAsync()).Result);

        AndroidDevice.Picks.Enqueue("/x/a.nsp");
        AndroidDevice.Picks.Enqueue("/x/b.nsz");
        Assert.Equal(new[] { "/x/a.nsp", "/x/b.nsz" }, AndroidDevice.Run(() => service.PickNspFilesAsync()).Result);
        Assert.Empty(AndroidDevice.Run(() => service.PickNspFilesAsync()).Result);
    }
}
