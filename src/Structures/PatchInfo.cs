/*
 * Describes one remote file as listed by GitHubExt: its repository path, git SHA, size in bytes
 * and download URL.
 */
namespace Launcher.Structures
{
    public class PatchInfo
    {
        public string FileName { get; set; }
        public string Hash { get; set; }
        public long Size { get; set; }
        public string URL { get; set; }
    }
}
