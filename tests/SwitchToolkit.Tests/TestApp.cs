// Test helper: starts the app once on the device stand-in, with EXTERNAL_STORAGE in a temp folder,
// and builds the game files the tests share.
using Microsoft.Maui.Controls;
using StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwitchToolkit.Tests;

public static class TestApp
{
    public static readonly string Storage = Directory.CreateTempSubdirectory("switchtoolkit").FullName;
    public static string Download => Path.Combine(Storage, "Download");
    public const ulong TitleId = 0x0100ABCD00010000;
    public static readonly byte[] Main = Random(5000), Level1 = Random(20000).Concat(new byte[9000]).ToArray();

    /// <summary>The keys of this content are the ones tests load into the app.</summary>
    public static readonly Content Keys = new();
    public static readonly GameNca Program = Keys.Program(TitleId, new[] { ("main", Main), ("main.npdm", Random(300)) },
        new[] { ("data/level1.bin", Level1), ("readme.txt", Random(100)) });
    public static readonly GameNca Control = Keys.Control(TitleId, "My Game: Deluxe", "Some Studio", "1.2.3", Random(700));

    static TestApp()
    {
        Directory.CreateDirectory(Download);
        Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", Storage);
        AndroidDevice.Start(typeof(MainApplication).Assembly);
    }

    public static byte[] Random(int length) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(length);

    /// <summary>An empty Download folder, empty queues and the welcome page, with nothing on top.</summary>
    public static void Reset()
    {
        AndroidDevice.Picks.Clear();
        AndroidDevice.Answers.Clear();
        while (AndroidDevice.Run(() => AndroidDevice.Window!.Navigation.ModalStack.Count) > 0) Screen.Back();
        Screen.Go("//home");
        foreach (var entry in new DirectoryInfo(Download).GetFileSystemInfos())
            if (entry is DirectoryInfo dir) dir.Delete(true); else entry.Delete();
    }

    public static string Write(string name, byte[] data)
    {
        var path = Path.Combine(Download, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    public static byte[] Nsp(params GameNca[] ncas) => Content.Pfs0(ncas.Select((n, i) => ($"{i}{(n == Control ? "c" : "p")}.nca", n.Encrypted)).ToArray());

    public static void LoadKeys()
    {
        var path = Path.Combine(Storage, "prod.keys");
        Keys.WriteProdKeys(path);
        Assert.True(App.KeyService.LoadKeysFromFileAsync(path).Result.Success);
    }

    /// <summary>Taps, answering the dialogs it opens in order.</summary>
    public static void Tap(string text, string? row = null, params string[] answers)
    {
        foreach (var answer in answers) AndroidDevice.Answers.Enqueue(answer);
        Screen.Tap(text, row);
    }

    public static void WaitFor(string text) => Assert.True(Screen.WaitFor(text, 20000), $"'{text}' never showed:\n{Screen.Show()}");

    public static T Page<T>() where T : Page => Assert.IsType<T>(Screen.CurrentPage);

    public static string Shown => Screen.Show();
}
