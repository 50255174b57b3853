// Stand-in for Android's OS API (Android.Util, Android.OS, Android.Runtime, Java.IO, Android.Net,
// Android.Provider): the members the app calls, doing what the device would and no more.
namespace Android.Util
{
    /// <summary>Logcat stand-in: writes "I/Tag: message" lines to stderr.</summary>
    public static class Log
    {
        static int Write(char level, string tag, string msg)
        {
            Console.Error.WriteLine($"{level}/{tag}: {msg}");
            return 0;
        }

        public static int Debug(string tag, string msg) => Write('D', tag, msg);
        public static int Info(string tag, string msg) => Write('I', tag, msg);
        public static int Warn(string tag, string msg) => Write('W', tag, msg);
        public static int Error(string tag, string msg) => Write('E', tag, msg);
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1 }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);
        public string AbsolutePath { get; }
        public override string ToString() => AbsolutePath;
    }
}

namespace Android.OS
{
    public class Bundle { }

    public enum BuildVersionCodes { Kitkat = 19, Q = 29, R = 30, Tiramisu = 33, UpsideDownCake = 34 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
        }
    }

    /// <summary>External storage is the folder named by EXTERNAL_STORAGE (Android's own variable), else /sdcard.</summary>
    public static class Environment
    {
        public const string DirectoryDownloads = "Download";

        static string Root => System.Environment.GetEnvironmentVariable("EXTERNAL_STORAGE") is { Length: > 0 } root ? root : "/sdcard";

        public static Java.IO.File? ExternalStorageDirectory => new(Root);

        public static Java.IO.File? GetExternalStoragePublicDirectory(string? type) =>
            new(System.IO.Path.Combine(Root, type ?? ""));
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string _value;
        Uri(string value) => _value = value;
        public static Uri Parse(string value) => new(value);
        public static Uri FromFile(Java.IO.File file) => new("file://" + file.AbsolutePath);
        public override string ToString() => _value;
    }
}

namespace Android.Provider
{
    public static class DocumentsContract
    {
        /// <summary>The decoded id after "/document/" of a document URI; any other URI throws, as on Android.</summary>
        public static string? GetDocumentId(Android.Net.Uri documentUri)
        {
            var value = documentUri.ToString();
            var at = value.LastIndexOf("/document/", StringComparison.Ordinal);
            if (!value.StartsWith("content://", StringComparison.Ordinal) || at < 0)
                throw new ArgumentException("Invalid URI: " + value);
            return System.Uri.UnescapeDataString(value[(at + "/document/".Length)..]);
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    /// <summary>Base of the generated Resource class; the app looks up no resource ids.</summary>
    public class ResourceConstant { }
}
