/*
 * Offers the user a launcher update in two ways. The manual path opens the download link through
 * the shell and shuts the application down. The automatic path downloads the file asynchronously
 * to MainWindow.c_TempLauncherName and shows progress. When that download succeeds, the downloaded
 * file is started and the current process is killed; otherwise UpdateFailed restores both buttons
 * so the user can retry. Closing this window shuts down the whole application.
 */
using System;
using System.Net;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

using Launcher.Json.Structures;

namespace Launcher
{
    public partial class LNewVer : Window
    {
        /// <summary>
        /// Russian text is used only when the configured default language string is exactly
        /// "ru-RU"; any other culture gets English.
        /// </summary>
        private Boolean m_IsLauncherRussian = Configuration.Instance.DefaultLanguage.ToString() == "ru-RU";
        private Uri m_LauncherLink = new Uri("https://updates.example/launcher/exe/LanbeVia.exe");

        public LNewVer()
        {
            InitializeComponent();
            // The progress bar stays hidden until the automatic update starts.
            DownloadProgress.Visibility = Visibility.Hidden;
        }

        private void CloseLauncher()
        {
            Application.Current.Shutdown();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            CloseLauncher();
        }

        private void m_ManualUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(m_LauncherLink.ToString());
            CloseLauncher();
        }

        private void m_AutoUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            m_TextBlock.Text = m_IsLauncherRussian ? "Идет загрузка..." : "Downloading...";
            DownloadProgress.Visibility = Visibility.Visible;
            // Hiding both buttons keeps a second download or a manual update from starting while
            // this one runs.
            m_AutoUpdateButton.Visibility = Visibility.Hidden;
            m_ManualUpdateButton.Visibility = Visibility.Hidden;

            try
            {
                WebClient client = new WebClient();
                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(
                (_sender, _e) => DownloadProgress.Value = _e.ProgressPercentage);

                client.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCompleted);
                // The download is asynchronous, so this method returns at once; the outcome is
                // handled in DownloadCompleted.
                client.DownloadFileAsync(m_LauncherLink, MainWindow.c_TempLauncherName);
            }
            catch
            { }
        }

        private void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (!e.Cancelled && e.Error == null)
                {
                    Process.Start(MainWindow.c_TempLauncherName);
                    // Kill ends the process immediately, so Shutdown and the closing handlers do
                    // not run and only the new launcher remains.
                    Process.GetCurrentProcess().Kill();
                }
                else
                    UpdateFailed();
            }
            catch
            {
                // An exception while starting the downloaded file is handled the same way as a
                // cancelled or failed download.
                UpdateFailed();
            }
        }

        private void UpdateFailed()
        {
            m_TextBlock.Text = m_IsLauncherRussian ? "Не удалось обновить лаунчер" : "The launcher could not be updated";
            DownloadProgress.Visibility = Visibility.Hidden;
            m_AutoUpdateButton.Visibility = Visibility.Visible;
            m_ManualUpdateButton.Visibility = Visibility.Visible;
        }
    }
}
