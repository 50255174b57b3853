/*
 * Plain data holder pairing a name, a size and an IsNca flag.
 */
namespace SwitchToolkit.Services
{
    public class NspFileInfo
    {
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public long Size { get; set; }
        public bool IsNca { get; set; }
    }
}
