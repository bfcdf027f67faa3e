/*
 * Replaces a panel's contents with one clickable entry per news item, a title above its text,
 * which opens the item's link through MainWindow.OpenLink.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Launcher.Json.Structures;

namespace Launcher
{
    public partial class NewsLoaderControl : UserControl
    {
        public NewsLoaderControl()
        {
            InitializeComponent();
        }

        public void SetNews(IEnumerable<News> p_News, bool p_IsHot)
        {
            m_NewsPanel.Children.Clear();
            foreach (News news in p_News)
            {
                // A transparent background, unlike a null one, makes the whole entry area take
                // clicks, not just the text.
                var item = new StackPanel { Margin = new Thickness(5), Background = Brushes.Transparent, Cursor = Cursors.Hand };
                // Boldness follows p_IsHot for every item in the call, not each item's own HotNews
                // flag.
                item.Children.Add(new TextBlock { Text = news.Title, FontWeight = p_IsHot ? FontWeights.Bold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap });
                item.Children.Add(new TextBlock { Text = news.Text, TextWrapping = TextWrapping.Wrap });
                item.MouseLeftButtonDown += (s, e) =>
                {
                    // Marking the click handled stops it from bubbling up to parent elements.
                    e.Handled = true;
                    MainWindow.OpenLink(news.Link);
                };
                m_NewsPanel.Children.Add(item);
            }
        }
    }
}
