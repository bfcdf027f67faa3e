/*
 * Holds one news item read from JSON; NewsLoaderControl shows Title and Text and opens Link when
 * the item is clicked.
 */
namespace Launcher.Json.Structures
{
    public class News
    {
        public bool HotNews { get; set; }
        public string Language { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public string Link { get; set; }
    }
}
