// Replaces LibHac's KeySet and ExternalKeyReader: reads prod.keys, dev.keys and title.keys files.
using System.Globalization;

namespace LibHac.Common.Keys
{
    public class AesKey
    {
        public AesKey(int size = 16) => Data = new byte[size];
        public byte[] Data { get; }
        public bool IsZeros() => Data.All(b => b == 0);
    }

    public class KeySet
    {
        public const int KeyGenerations = 32;

        public AesKey HeaderKey { get; } = new(32);
        public AesKey SecureBootKey { get; } = new();
        public AesKey TsecKey { get; } = new();
        /// <summary>[key generation][0 application, 1 ocean, 2 system].</summary>
        public AesKey[][] KeyAreaKeys { get; } = Enumerable.Range(0, KeyGenerations).Select(_ => new[] { new AesKey(), new AesKey(), new AesKey() }).ToArray();
        public AesKey[] TitleKeks { get; } = Enumerable.Range(0, KeyGenerations).Select(_ => new AesKey()).ToArray();
        /// <summary>Encrypted title keys by rights ID (32 upper-case hex digits).</summary>
        public Dictionary<string, byte[]> TitleKeys { get; } = new();
    }

    public static class ExternalKeyReader
    {
        static readonly string[] KeyAreaNames = { "application", "ocean", "system" };

        /// <summary>
        /// Loads each file given (lines "name = hex"). A missing file or a malformed line throws;
        /// names the app does not use are skipped.
        /// </summary>
        public static void ReadKeyFile(KeySet keySet, string? filename, string? devFilename, string? titleKeysFilename, string? consoleKeysFilename)
        {
            foreach (var file in new[] { filename, devFilename, consoleKeysFilename })
            {
                if (file == null) continue;
                foreach (var (name, value) in ReadLines(file))
                {
                    var key = FindKey(keySet, name);
                    if (key == null) continue;
                    if (value.Length != key.Data.Length)
                        throw new InvalidDataException($"Key {name} in {Path.GetFileName(file)} must be {key.Data.Length} bytes, found {value.Length}");
                    value.CopyTo(key.Data, 0);
                }
            }

            if (titleKeysFilename != null)
            {
                foreach (var (rightsId, titleKey) in ReadLines(titleKeysFilename))
                {
                    if (rightsId.Length != 32 || titleKey.Length != 16)
                        throw new InvalidDataException($"Invalid title key entry for {rightsId} in {Path.GetFileName(titleKeysFilename)}");
                    keySet.TitleKeys[rightsId.ToUpperInvariant()] = titleKey;
                }
            }
        }

        static AesKey? FindKey(KeySet keySet, string name)
        {
            switch (name)
            {
                case "header_key": return keySet.HeaderKey;
                case "secure_boot_key": return keySet.SecureBootKey;
                case "tsec_key": return keySet.TsecKey;
            }
            if (TryGeneration(name, "titlekek_", out var gen)) return keySet.TitleKeks[gen];
            for (int i = 0; i < KeyAreaNames.Length; i++)
                if (TryGeneration(name, $"key_area_key_{KeyAreaNames[i]}_", out gen)) return keySet.KeyAreaKeys[gen][i];
            return null;
        }

        static bool TryGeneration(string name, string prefix, out int generation)
        {
            generation = 0;
            return name.StartsWith(prefix, StringComparison.Ordinal) && name.Length == prefix.Length + 2 &&
                   int.TryParse(name.AsSpan(prefix.Length), NumberStyles.HexNumber, null, out generation) &&
                   generation < KeySet.KeyGenerations;
        }

        static IEnumerable<(string Name, byte[] Value)> ReadLines(string file)
        {
            int lineNumber = 0;
            foreach (var raw in File.ReadAllLines(file))
            {
                lineNumber++;
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
                var parts = line.Split(new[] { '=', ',' }, 2);
                byte[] value;
                try
                {
                    if (parts.Length != 2) throw new FormatException();
                    value = Convert.FromHexString(parts[1].Trim());
                }
                catch (FormatException)
                {
                    throw new InvalidDataException($"Invalid line {lineNumber} in {Path.GetFileName(file)}: {line}");
                }
                yield return (parts[0].Trim().ToLowerInvariant(), value);
            }
        }
    }
}
