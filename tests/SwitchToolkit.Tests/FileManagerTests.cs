using System.IO.Compression;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using StandIn;
using static SwitchToolkit.Tests.TestApp;

namespace SwitchToolkit.Tests;

public class FileManagerTests
{
    /// <summary>
    /// The archive is written into Download. Entry names are used as given, including the "../"
    /// ones in the traversal test.
    /// </summary>
    static void Zip(string name, params (string Entry, byte[] Data)[] entries)
    {
        using var zip = ZipFile.Open(Path.Combine(Download, name), ZipArchiveMode.Create);
        foreach (var (entry, data) in entries)
            using (var stream = zip.CreateEntry(entry).Open()) stream.Write(data);
    }

    [Fact]
    public void StartOpensWelcomeAndEveryRoute()
    {
        Reset();
        Assert.IsType<UI.Main.WelcomePage>(Screen.CurrentPage);
        var routes = new[] { "WelcomePage", "PckToNspPage", "UnpackNspPage", "CreateXciPage", "DecryptNcaPage", "NcaFsExtractorPage",
            "ConvertPropertiesPage", "MergeNspPage", "TitleKeyManagerPage", "HomebrewManagerPage", "SetSelectPage", "SettingsPage",
            "FileManagerPage", "LibHacPage" };
        foreach (var route in routes)
        {
            Screen.Go("//home/" + route);
            Assert.Equal(route, Screen.CurrentPage.GetType().Name);
        }
        var buttons = new Dictionary<string, string> { ["📁 File Manager"] = "FileManagerPage", ["🔧 LibHac"] = "LibHacPage",
            ["🔗 Merge NSP"] = "MergeNspPage", ["📦 NCA FS Extractor"] = "NcaFsExtractorPage", ["🔑 Title Keys"] = "TitleKeyManagerPage", ["⚙️ Settings"] = "SettingsPage" };
        foreach (var (button, page) in buttons)
        {
            // Reset before each button, so every tap starts from the welcome page.
            Reset();
            Screen.Tap(button);
            Assert.True(AndroidDevice.WaitFor(() => Screen.CurrentPage.GetType().Name == page), button);
        }
    }

    [Fact]
    public void BrowsesFolders()
    {
        Reset();
        Directory.CreateDirectory(Path.Combine(Download, "games", "sub"));
        Write("a.txt", new byte[3]);
        var library = Path.Combine(Storage, "Lib");
        AndroidDevice.Run(() => Preferences.Set("library_path", library));
        Screen.Go("FileManagerPage");
        // Download holds the games folder and a.txt.
        Assert.Contains("1 folders, 1 files", Shown);

        Screen.Tap("games");
        WaitFor(Path.Combine(Download, "games"));
        Assert.Contains("sub", Shown);
        Screen.Tap("⬆️");
        WaitFor("1 folders, 1 files");
        Tap("📁", null, "/no/such/folder");
        WaitFor("Directory not found: /no/such/folder");
        // games holds only sub, because a.txt sits in Download itself.
        Tap("📁", null, Path.Combine(Download, "games"));
        WaitFor("1 folders, 0 files");
        Screen.Tap("📚 Library");
        WaitFor(library);
        // Opening the library creates its folder when it is absent.
        Assert.True(Directory.Exists(library));
        Screen.Tap("📥 Downloads");
        WaitFor("1 folders, 1 files");

        Tap("➕ New Folder", null, "made");
        WaitFor("2 folders, 1 files");
        Assert.True(Directory.Exists(Path.Combine(Download, "made")));
        // A blank name creates nothing, so Download still has games and made.
        Tap("➕ New Folder", null, "  ");
        Assert.Equal(2, Directory.GetDirectories(Download).Length);
        AndroidDevice.Run(() => Preferences.Remove("library_path"));
    }

    [Fact]
    public void CopiesMovesAndDeletes()
    {
        Reset();
        var file = Write("games/a.bin", new byte[] { 1, 2, 3 });
        Directory.CreateDirectory(Path.Combine(Download, "games", "old"));
        var target = Path.Combine(Storage, "target");
        Directory.CreateDirectory(target);
        Screen.Go("FileManagerPage");
        Screen.Tap("games");
        WaitFor("1 folders, 1 files");

        Tap("⋮", "a.bin", "📋 Copy Path");
        WaitFor("Copied path");
        Assert.Equal(file, AndroidDevice.Run(() => Clipboard.Default.GetTextAsync()).Result);
        Tap("⋮", "a.bin", "📂 Copy to...", "Downloads");
        WaitFor("Copied to:");
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Download, "a.bin")));
        Tap("⋮", "a.bin", "📂 Copy to...", "Current Folder");
        WaitFor("Copy");
        Assert.True(File.Exists(file));
        Tap("⋮", "a.bin", "📂 Move to...", "Browse...", target);
        WaitFor("Moved to:");
        Assert.False(File.Exists(file));
        Assert.True(File.Exists(Path.Combine(target, "a.bin")));

        // Labels must match exactly, including the U+FE0F variation selector after the emoji.
        Tap("⋮", "old", "🗑\uFE0F Delete Folder", "Cancel");
        Assert.True(Directory.Exists(Path.Combine(Download, "games", "old")));
        Tap("⋮", "old", "🗑\uFE0F Delete Folder", "Delete");
        WaitFor("0 folders, 0 files");
        Assert.False(Directory.Exists(Path.Combine(Download, "games", "old")));
        Screen.Tap("📥 Downloads");
        Tap("⋮", "a.bin", "🗑\uFE0F Delete File", "Delete");
        // Only games is left in Download once the copy is deleted.
        WaitFor("1 folders, 0 files");
        Assert.False(File.Exists(Path.Combine(Download, "a.bin")));
    }

    [Fact]
    public void UnzipsAndUnrarsAfterTheNagPage()
    {
        Reset();
        Zip("pack.zip", ("top.txt", new byte[] { 7 }), ("sub/deep.txt", new byte[] { 8, 9 }));
        Write("pack2.rar", Content.Rar(("top.txt", new byte[] { 1 }), ("sub/deep.txt", new byte[] { 2, 3 })));
        Screen.Go("FileManagerPage");

        Tap("⋮", "pack.zip", "📦 Unzip Here");
        WaitFor("Extracted to:");
        // When not registered, the splash page follows a successful extraction and has to be
        // dismissed before going on.
        Assert.IsType<SplashPage>(Screen.CurrentPage);
        Screen.Tap("Continue");
        // Each archive is extracted into a folder named after it without the extension, with
        // nested paths kept.
        Assert.Equal(new byte[] { 8, 9 }, File.ReadAllBytes(Path.Combine(Download, "pack", "sub", "deep.txt")));
        Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Path.Combine(Download, "pack", "top.txt")));

        Tap("⋮", "pack2.rar", "📦 Unrar Here");
        WaitFor("Extracted to:");
        Screen.Tap("Continue");
        Assert.Equal(new byte[] { 2, 3 }, File.ReadAllBytes(Path.Combine(Download, "pack2", "sub", "deep.txt")));
        Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(Download, "pack2", "top.txt")));
    }

    [Fact]
    public void ArchiveEntriesOutsideTheFolderStopExtraction()
    {
        Reset();
        Zip("bad.zip", ("../evil.txt", new byte[] { 1 }));
        Write("bad2.rar", Content.Rar(("../evil2.txt", new byte[] { 1 })));
        Screen.Go("FileManagerPage");
        Tap("⋮", "bad.zip", "📦 Unzip Here");
        // Zip and RAR each stop on an entry that leaves the target folder, and the message names
        // the cause.
        WaitFor("Failed to unzip: Archive entry is outside the target folder");
        Screen.Tap("Continue");
        Tap("⋮", "bad2.rar", "📦 Unrar Here");
        WaitFor("Failed to unrar: Archive entry is outside the target folder");
        Assert.False(File.Exists(Path.Combine(Storage, "evil.txt")) || File.Exists(Path.Combine(Storage, "evil2.txt")));
    }

    [Fact]
    public void NagPageStaysAwayOnlyWhenRegistered()
    {
        Reset();
        Zip("pack.zip", ("top.txt", new byte[1]));
        Screen.Go("FileManagerPage");
        Tap("⋮", "pack.zip", "📦 Unzip Here");
        WaitFor("Extracted to:");
        Screen.Tap("⭐ Register");
        // Register only reports its state here; it must not mark the app registered.
        WaitFor("still not registered");
        Assert.False(Services.NagService.IsRegistered());

        Reset();
        AndroidDevice.Run(() => Preferences.Set("app_registered", true));
        try
        {
            Zip("pack.zip", ("top.txt", new byte[1]));
            Screen.Go("FileManagerPage");
            Tap("⋮", "pack.zip", "📦 Unzip Here");
            WaitFor("Extracted to:");
            Assert.IsType<FileManagerPage>(Screen.CurrentPage);
        }
        finally
        {
            // The preference is cleared even on failure, so later tests see the app unregistered.
            AndroidDevice.Run(() => Preferences.Remove("app_registered"));
        }
    }
}
