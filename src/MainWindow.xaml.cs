/*
 * Runs the launcher's main window from start-up to game launch. The constructor relaunches the
 * process under a fixed executable name if needed, then sets `State`, whose setter queues a
 * matching action. The chain runs ping, then file sync, then a remote version check, then a hash
 * check of the game files against a downloaded list, then one-at-a-time downloads of files that
 * are missing or changed. When the queue is empty, the play controls come back. `Play` then
 * rewrites the game's Config.wtf and starts the game executable. Static fields hold the game and
 * config paths, shared by the static helpers.
 */
using Launcher.Extensions;
using Launcher.Json.Structures;
using Launcher.Structures;
using Microsoft.VisualBasic.Devices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Controls;

namespace Launcher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reflects the language the launcher currently shows, while `IsRussianSystem` below reads
        /// the operating system culture and is used only to pick the first default language.
        /// </summary>
        public static bool IsRussian => App.Language.Name == "ru-RU";
        public static bool IsRussianSystem => System.Globalization.CultureInfo.CurrentCulture.Name == "ru-RU";

        /// <summary>
        /// Steps of the start-up sequence; each value maps to one action in `FSM`, and assigning
        /// `State` runs it.
        /// </summary>
        public enum States
        {
            None,
            PingGoogle,
            InternetOk,
            InternetProblem,
        }
        /// <summary>
        /// Built lazily on first access and cached in `m_fsm`, so every later `State` assignment
        /// looks up the same action table.
        /// </summary>
        private Dictionary<States, Action> FSM
        {
            get
            {
                if (m_fsm == null)
                {
                    m_fsm = new Dictionary<States, Action>
                    {
                        { States.None, () => { } },
                        { States.PingGoogle, () => { PingGoogle(); } },
                        { States.InternetOk, () => { FileSync(); } },
                        { States.InternetProblem, () => {
                            // Reached when the ping fails, so the launcher stops before any file
                            // sync or version check.
                            if (IsRussian)
                                MessageBox.Show("Невозможно подключиться к сети интернет, проверьте ваше подключение и повторите попытку", "Ошибка подключения", MessageBoxButton.OK, MessageBoxImage.Hand);
                            else
                                MessageBox.Show("Unable to connect to the Internet, check your connection and try again ", " Connection Error ", MessageBoxButton.OK, MessageBoxImage.Hand);
                            Application.Current.Shutdown(); } }
                    };
                }
                return m_fsm;
            }
        }

        /// <summary>
        /// Assigning a value runs its action: `PingGoogle` leads to `InternetOk` or
        /// `InternetProblem`, and `InternetOk` runs `FileSync`.
        /// </summary>
        public States State
        {
            get
            {
                return m_state;
            }
            set
            {
                m_state = value;
                // With a dispatcher the action is queued to the UI thread rather than run inline.
                // A ping callback that sets the state therefore has its action run on the UI
                // thread, and the constructor's assignment runs only after the constructor
                // returns.
                if (Dispatcher != null)
                    Dispatcher.BeginInvoke(FSM[m_state]);
                else
                    FSM[m_state]();
            }
        }

        /// <summary>
        /// Lets `ShowDownload` be passed to `Dispatcher.BeginInvoke` together with its bool
        /// argument.
        /// </summary>
        private delegate void MakeVisibleInvisible(bool visible);

        #region Variables
        /// <summary>
        /// One row per top link button in the order `UpdateButtonsWidth` lists them, and one column
        /// per language. For example, in Russian the Forums button gets width 89.
        /// </summary>
        private uint[,] m_ButtonsWidth = new uint[,]
        {
            { 94, 102 }, // [,0] - ENG, [,1] - RU | Main button
            { 94, 89 }, // [,0] - ENG, [,1] - RU | Forums button
            { 160, 186 }, // [,0] - ENG, [,1] - RU | ControlPanel button
            { 88, 100 }  // [,0] - ENG, [,1] - RU | News button
        };

        public const string c_NormalLauncherName = "LanbeVia.exe";
        /// <summary>
        /// The name an updated launcher copy runs under. The normally named launcher deletes it at
        /// start.
        /// </summary>
        public const string c_TempLauncherName = "New_" + c_NormalLauncherName;

        /// <summary>
        /// Joined to the game folder by `UpdateGamePath`, and started by `Play`.
        /// </summary>
        public const string c_WowExeName = "DraleNia.exe";

        /// <summary>
        /// Static so that `CreateConfig`, `ResetConfigFile` and `IsInsideGameFolder` can use them.
        /// Both are set by `UpdateClient`, which must run before those helpers.
        /// </summary>
        private static string m_GamePath;
        private static string m_ConfigPath;

        /// <summary>
        /// Byte totals for the whole download run, summed over all queued files. They feed the
        /// percentage and time-left figures.
        /// </summary>
        private long m_totalBytesReceived = 0L;
        private long m_totalBytesToReceive = 0L;
        /// <summary>
        /// Bytes of the current file already added to `m_totalBytesReceived`, so each progress
        /// event adds only the new part.
        /// </summary>
        private long m_prevReceived = 0L;

        /// <summary>
        /// Timed per file: started when a file begins and stopped and reset when it finishes.
        /// </summary>
        private Stopwatch m_Stopwatch = new Stopwatch();

        private static Uri s_VersionLink = new Uri("https://updates.example/launcher/version");

        private static Uri s_NewsLink = new Uri("https://updates.example/launcher/news.json");

        /// <summary>
        /// Files still to download, filled by `DownloadFileInfosCompleted` and drained one at a
        /// time by `_StartDownload`.
        /// </summary>
        private Queue<PatchInfo> m_filesToDownload = new Queue<PatchInfo>();

        /// <summary>
        /// Counters shown as "(downloaded / total)" in the progress label.
        /// </summary>
        private int m_countFilesToDownload = 0;
        private int m_downloadedFiles = 0;

        /// <summary>
        /// Full path of the game executable, set by `UpdateGamePath`.
        /// </summary>
        private string m_WoWExe = string.Empty;

        /// <summary>
        /// Backing fields for `FSM` and `State`; `None` runs an empty action.
        /// </summary>
        private Dictionary<States, Action> m_fsm = null;
        private States m_state = States.None;

        #endregion

        public MainWindow()
        {
            // Enabling TLS 1.0, 1.1 and 1.2 (default: TLS 1.0)
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Unhandled exceptions anywhere in the domain are written to crashlog.txt by
            // `CurrentDomain_UnhandledException`.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Runs before `InitializeComponent`. It may ask for the game folder or shut down
            // before any control exists.
            _LoadConfig();

            InitializeComponent();

            // The process name has no extension, so ".exe" is appended to compare it with the
            // expected file name. The comparison is case-sensitive.
            string executableName = Process.GetCurrentProcess().ProcessName + ".exe";
            // Running under any other name, such as the `New_` copy, means this is an update. It
            // deletes the old file, copies itself to the normal name, starts that copy and kills
            // itself. Any failure in these steps is swallowed, and this process carries on as it
            // is.
            if (executableName != c_NormalLauncherName)
            {
                try
                {
                    TryToDeleteOldVersion();

                    // Copies only when the old file is gone; if `TryToDeleteOldVersion` ran out of
                    // attempts, the existing file is started instead.
                    if (!File.Exists(c_NormalLauncherName))
                        File.Copy(executableName, c_NormalLauncherName);

                    Process.Start(c_NormalLauncherName);
                    Process.GetCurrentProcess().Kill();
                }
                catch { }
            }
            else
                c_TempLauncherName.DeleteFile();

            // A language switch saves the choice, reloads the news for the new language and
            // resizes the link buttons for its text.
            App.LanguageChanged += (s, e) =>
            {
                Configuration.Instance.DefaultLanguage = App.Language;
                Configuration.Save();
                LoadNews();
                UpdateButtonsWidth();
            };
            // Sets the initial widths for the language already chosen in `_LoadConfig`.
            UpdateButtonsWidth();

            // New wow cursor
            using (var uri = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/img/cursors/wow.cur")).Stream)
                MainGrid.Cursor = new Cursor(uri);

            // New wow alt cursor
            using (var uri = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/img/cursors/WOW-ESCRIVIR.cur")).Stream)
                NewsBox.Cursor = new Cursor(uri);

            // Random bg
            if (new Random().Next(100) % 2 == 0)
                Resources["LauncherBG"] = new ImageBrush() { ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resources/bfa/bg/bg_ally.jpg")) };

            // Queues the ping as the first step of the start-up chain.
            State = States.PingGoogle;
        }

        /// <summary>
        /// Checks the working directory. When neither config.json nor the game executable is there,
        /// it asks whether to pick the game folder, and a No answer deletes the config and shuts
        /// down.
        /// </summary>
        private void _LoadConfig()
        {
            // Выбор папки с клиентом
            if (!File.Exists("config.json") && !File.Exists(c_WowExeName))
            {
                MessageBoxResult result = MessageBox.Show(GetResourceValue<string>("m_GameInstall"), string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Question);
                TryToFindFolder(result);
            }
            // A first start has no saved language, so one is chosen from the system culture:
            // Russian systems get "ru-RU" and all others get "en-US".
            if (Configuration.Instance.DefaultLanguage == null)
                Configuration.Instance.DefaultLanguage = new System.Globalization.CultureInfo(IsRussianSystem ? "ru-RU" : "en-US");
        }


        /// <summary>
        /// Sends one asynchronous echo with a 32-byte zero payload and a 4000 ms timeout. The
        /// completion handler moves the state machine on.
        /// </summary>
        public void PingGoogle()
        {
            using (var ping = new Ping())
            {
                ping.PingCompleted += (s, e) =>
                {
                    // An error or a cancelled ping counts as no internet and leads to the shutdown
                    // message. Any other completion continues to the file sync.
                    if (e.Error != null || e.Cancelled)
                        State = States.InternetProblem;
                    else
                        State = States.InternetOk;
                };

                ping.SendAsync("google.com", 4000, new byte[32]);
            }
        }

        /// <summary>
        /// Runs on the UI thread as the `InternetOk` action. An empty configured folder falls back
        /// to the launcher's own directory.
        /// </summary>
        public void FileSync()
        {
            string gameFolder = Configuration.Instance.GameFolder;
            if (string.IsNullOrEmpty(gameFolder))
                gameFolder = AppDomain.CurrentDomain.BaseDirectory;

            // `UpdateClient` only starts the version check asynchronously, so the language and
            // news load right after it, without waiting for the check to finish.
            UpdateClient(gameFolder);

            LoadElements();
            LoadNews();
        }

        #region Loading Client functions
        // Обработка значений combobox'ов
        private void ComboxLoad()
        {
            // Rebuilds the account list from the saved credentials. The list, its label and
            // background show only when accounts exist and auto-login is on.
            acc_list.Items.Clear();
            foreach (Configuration.Credentials acc in Configuration.Instance.LoginCredentials)
                acc_list.Items.Add(acc);

            Visibility visibility = !acc_list.Items.IsEmpty && Configuration.Instance.AutoLogin ? Visibility.Visible : Visibility.Hidden;
            accBG.Visibility = visibility;
            label_acc.Visibility = visibility;
            acc_list.Visibility = visibility;

            // A saved favourite index past the end of the list is reset to 0 and saved, so
            // `SelectedIndex` is never set beyond the items. For example, with 2 accounts and
            // favourite 5, the index becomes 0.
            if (Configuration.Instance.FavouriteAccount > acc_list.Items.Count - 1)
            {
                Configuration.Instance.FavouriteAccount = 0;
                Configuration.Save();
            }

            acc_list.SelectedIndex = Configuration.Instance.FavouriteAccount;
        }

        private void RealmListLoad()
        {
        }
        #endregion

        // Loading translate
        public void LoadElements()
        {
            // Setting `App.Language` applies the saved language to the window's resources.
            App.Language = Configuration.Instance.DefaultLanguage;
        }

        #region Patching functions

        private void UpdateGamePath(string p_GamePath)
        {
            m_WoWExe = p_GamePath + "\\" + c_WowExeName;
        }

        // Окно выбора папки с клиентом
        private void ShowFolderDialog()
        {
            // The old config is deleted before the dialog. Cancelling the dialog shuts the
            // application down, and an OK with an empty path leaves no game folder saved.
            Configuration.Delete();
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog_client = new System.Windows.Forms.FolderBrowserDialog
            {
                RootFolder = Environment.SpecialFolder.MyComputer
            };
            if (folderBrowserDialog_client.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (!string.IsNullOrEmpty(folderBrowserDialog_client.SelectedPath))
                {
                    Configuration.Instance.GameFolder = folderBrowserDialog_client.SelectedPath;
                    Configuration.Save();
                }
            }
            else
                Application.Current.Shutdown();
        }

        /// <summary>
        /// Yes opens the folder dialog. Any other answer deletes the config and shuts down.
        /// </summary>
        private void TryToFindFolder(MessageBoxResult retryResult)
        {
            if (retryResult == MessageBoxResult.Yes)
                ShowFolderDialog();
            else
            {
                Configuration.Delete();
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Sets the static paths first, because `CreateConfig` and the later download steps read
        /// them.
        /// </summary>
        private void UpdateClient(string p_GamePath)
        {
            UpdateGamePath(p_GamePath);
            m_GamePath = p_GamePath;
            m_ConfigPath = p_GamePath + "\\WTF\\Config.wtf";

            // The catch covers only the synchronous part: config creation and starting the version
            // request. Errors in the later callbacks go through `ShowErrorAndShutdown`.
            try
            {
                if (!File.Exists(m_ConfigPath))
                    CreateConfig();

                AutoUpdate();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n\n" + ex.InnerException, ex.Source);
                Application.Current.Shutdown();
            }

            // Runs right after the version request starts, not after downloads, and clears
            // read-only attributes on the game folder tree.
            UncheckReadOnly(p_GamePath);
        }

        /// <summary>
        /// Creates the WTF folder if it is missing and an empty Config.wtf. Disposing the writer
        /// closes the file handle at once.
        /// </summary>
        private static void CreateConfig()
        {
            Directory.CreateDirectory(m_GamePath + @"\WTF");
            File.CreateText(m_ConfigPath).Dispose();
        }

        /// <summary>
        /// Usable from any thread. The message box and shutdown are queued to the UI thread.
        /// </summary>
        private void ShowErrorAndShutdown(Exception p_Error)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBox.Show(p_Error.Message + "\n\n" + p_Error.InnerException, p_Error.Source);
                Application.Current.Shutdown();
            }));
        }

        // Загрузка новостей
        private void LoadNews()
        {
            // Downloads the news list as UTF-8 text. Entries for the current language only are
            // split by the `HotNews` flag between the two news controls.
            using (WebClient webclient = new WebClient { Encoding = Encoding.UTF8 })
            {
                webclient.DownloadStringCompleted += (s, e) =>
                {
                    try
                    {
                        // `Result` throws when the download failed. The empty catch below then
                        // leaves both news controls as they were, and so do an empty or unparsable
                        // reply.
                        string news = e.Result;
                        if (string.IsNullOrEmpty(news))
                            return;

                        List<News> json = Json.Serializer.Deserialize<List<News>>(news);
                        news_box.SetNews(json.Where(x => x.HotNews == false && x.Language == App.Language.Name), false);
                        HotNews.SetNews(json.Where(x => x.HotNews == true && x.Language == App.Language.Name), true);
                    }
                    catch { }
                };

                webclient.DownloadStringAsync(s_NewsLink);
            }
        }
        #endregion

        #region FrontEnd

        /// <summary>
        /// Index `i` picks the row of `m_ButtonsWidth`. Column 1 is used in Russian and column 0 in
        /// every other language.
        /// </summary>
        private void UpdateButtonsWidth()
        {
            Button[] buttons = new Button[] { linkMain, linkForums, linkControlPanel, linkNews };
            for (uint i = 0; i < buttons.Length; i++)
                buttons[i].Width = m_ButtonsWidth[i, IsRussian ? 1 : 0];
        }
        #endregion

        // Utility
        private string GetGameFilePath(string item)
        {
            // Creates the game folder if it is missing, then joins by plain concatenation. For
            // example, "C:\Game" and "Data\a.bin" give "C:\Game\Data\a.bin".
            if (!Directory.Exists(m_GamePath)) Directory.CreateDirectory(m_GamePath);
            return m_GamePath + @"\" + item;
        }

        /// <summary>
        /// True only when the fully resolved path lies under the game folder. Any path error
        /// returns false, and the entry is skipped.
        /// </summary>
        private static bool IsInsideGameFolder(string path)
        {
            try
            {
                // The trailing separator keeps a sibling such as "C:\Game2\x" from matching the
                // root "C:\Game\".
                string root = Path.GetFullPath(m_GamePath).TrimEnd('\\', '/') + @"\";
                // `GetFullPath` resolves ".." first, so "C:\Game\..\x.exe" becomes "C:\x.exe" and
                // is rejected.
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        #region Обновление
        // Начало обновлением
        public void AutoUpdate()
        {
            // Downloads the version text. The handler runs on the WebClient callback, so every UI
            // change is queued through the Dispatcher.
            using (WebClient webClient = new WebClient())
            {
                webClient.DownloadStringCompleted += (_s, _e) =>
                {
                    // A failed request shows its error and shuts down, as UpdateClient does. The
                    // version check passes when the remote text merely contains this file version string.
                    if (_e.Error != null)
                    {
                        ShowErrorAndShutdown(_e.Error);
                        return;
                    }
                    // The window is re-enabled in both outcomes below, whether the launcher is
                    // current or outdated.
                    string latestVersion = _e.Result;
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Изменение боковых элементов
                        this.IsEnabled = true;
                        DownloadBar.Visibility = Visibility.Hidden;
                    }));

                    // Reads the file version of the running launcher to compare with the
                    // downloaded text.
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    if (latestVersion.Contains(fileVersionInfo.FileVersion))
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            btn_play.IsEnabled = false;
                            btn_play.Visibility = Visibility.Hidden;
                            progress.Value = 0;
                            labelmsg.Content = GetResourceValue<string>("m_initLabel");
                        }));

                        // The count is reset before a new file list is fetched, so the progress
                        // label restarts from zero files.
                        m_countFilesToDownload = 0;
                        LoadFileInfos();
                    }
                    else
                    {
                        // An outdated launcher opens `LNewVer` as a modal dialog and does not
                        // check game files.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var newVersWindow = new LNewVer();
                            newVersWindow.ShowDialog();
                        }));
                    }
                };
                webClient.DownloadStringAsync(s_VersionLink);
            }
        }

        /// <summary>
        /// Runs on a pool thread from `LoadFileInfos`. Each entry's name is turned into a full game
        /// path, and entries outside the game folder are neither queued nor counted. A file is
        /// skipped when it exists and its hash matches `entry.Hash`; otherwise it is queued and its
        /// size added to the byte total.
        /// </summary>
        public void DownloadFileInfosCompleted(IEnumerable<PatchInfo> files)
        {
            foreach (PatchInfo entry in files)
            {
                entry.FileName = GetGameFilePath(entry.FileName);
                if (!IsInsideGameFolder(entry.FileName))
                    continue;

                // Проверяем SHA1
                if (File.Exists(entry.FileName))
                {
                    // The header plus content hashed with SHA-1 gives the same id git gives a
                    // blob. The hash is written as 40 lowercase hex characters and compared
                    // ignoring case.
                    using (SHA1 algorithm = SHA1.Create())
                    {
                        using (var file = File.OpenRead(entry.FileName))
                        {
                            // blob [file_length]\0[content]
                            // Заголовок, который git добавляет к каждому объекту
                            byte[] data = Encoding.UTF8.GetBytes(string.Format("blob {0}\0", file.Length));
                            // Считываем файл в буфер
                            byte[] temp = file.ReadFileBytes();
                            // Объявляем буфер обработки
                            byte[] buffer = new byte[data.Length + temp.Length];

                            Buffer.BlockCopy(data, 0, buffer, 0, data.Length); // Копируем заголовок
                            Buffer.BlockCopy(temp, 0, buffer, data.Length, temp.Length); // Копируем сами данные из файла

                            // For example, a 5-byte file is hashed as "blob 5", a zero byte, then
                            // its 5 bytes.
                            byte[] result = algorithm.ComputeHash(buffer); // Вычисляем хеш данных

                            // Конвертируем результат
                            string resultstr = string.Empty;
                            foreach (byte bt in result)
                                resultstr += bt.ToString("x2");

                            // Сравниваем с тем что должно быть, если совпадает, идем дальше
                            if (resultstr.Equals(entry.Hash, StringComparison.CurrentCultureIgnoreCase))
                            {
                                continue;
                            }
                        }
                    }
                }

                // A missing file or a hash mismatch both lead here, so the file is downloaded in
                // full.
                m_totalBytesToReceive += entry.Size;
                m_filesToDownload.Enqueue(entry);
            }

            // Stored before downloading starts because the queue shrinks as files are taken.
            m_countFilesToDownload = m_filesToDownload.Count;

            // Попытка обработать загрузку
            _StartDownload();
        }

        /// <summary>
        /// Takes one file per call. The completion handler calls this method again, so files
        /// download one after another. An empty queue only queues `ShowDownload(false)`, which
        /// restores the play controls and ends the run.
        /// </summary>
        private void _StartDownload()
        {
            // True shows the download panel while files remain; false restores the play controls.
            this.Dispatcher.BeginInvoke(new MakeVisibleInvisible(ShowDownload), m_filesToDownload.Count > 0);
            if (m_filesToDownload.Count <= 0)
                return;

            // Позаимствовать информацию о файле для загрузки
            PatchInfo entry = m_filesToDownload.Dequeue();

            // Старт показа времени загрузки файла
            m_Stopwatch.Start();

            // Экземпляр клиента для загрузки
            using (var http = new WebClient())
            {
                // Обработка события прогресса
                http.DownloadProgressChanged += (s, e) =>
                {
                    #region Progress bar
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Runs on the UI thread, as does the reset of `m_prevReceived`, so the two
                        // counters are never changed from two threads. For example, with 300 bytes
                        // seen before and 500 now, 200 are added.
                        m_totalBytesReceived += e.BytesReceived - m_prevReceived;
                        m_prevReceived = e.BytesReceived;

                        // Percentage of the whole run to two decimals. For example, 250 MB of 1000
                        // MB gives 25.00, and the taskbar gets 0.25.
                        double currentProgress = Math.Round((double)m_totalBytesReceived / m_totalBytesToReceive * 100, 2);

                        // Обновление панели загрузки
                        TaskbarProgress.ProgressValue = currentProgress / 100;
                        progress.Value = currentProgress;

                        // The stopwatch is reset after each file, so the speed is the current
                        // file's bytes over the current file's elapsed time.
                        double currentSpeed = m_prevReceived / m_Stopwatch.Elapsed.TotalSeconds;
                        // The time left is the remaining run bytes over the current speed. For
                        // example, 750 MB left at 5 MB/s gives 150 seconds.
                        string info = $"{GetResourceValue<string>("m_Downloaded")} ({m_downloadedFiles} / {m_countFilesToDownload}) : {DetectSize(m_totalBytesReceived)}  /  {DetectSize(m_totalBytesToReceive)}";

                        // Вычисление остатка от скорости загрузки
                        // Until the current file has bytes there is no speed, and the time left shows as zero.
                        TimeSpan time = currentSpeed > 0 ? TimeSpan.FromSeconds(m_totalBytesToReceive / currentSpeed - m_totalBytesReceived / currentSpeed) : TimeSpan.Zero;
                        labelprogress.Content = info + " (" + DetectSize(currentSpeed) + "/s) ~" + string.Format(time.Format(), time);
                    }));
                    #endregion
                };

                // Обработка события окончания загрузки
                http.DownloadFileCompleted += (s, e) =>
                {
                    // A failed file shows its error and shuts down; the next start checks the files again.
                    if (e.Error != null)
                    {
                        ShowErrorAndShutdown(e.Error);
                        return;
                    }

                    // Hides the panel between files. The next `_StartDownload` call shows it again
                    // if more files remain.
                    this.Dispatcher.BeginInvoke(new MakeVisibleInvisible(ShowDownload), false);

                    // Остановка таймера (+Очистка)
                    m_Stopwatch.Stop();
                    // Reset so the next file's speed is timed from zero.
                    m_Stopwatch.Reset();

                    // Подсчет скачанных файлов (+Очистка данных для WebClient'а)
                    m_downloadedFiles++;
                    // Cleared on the dispatcher, after the progress updates queued for this file,
                    // because the next file's BytesReceived counts again from 0.
                    this.Dispatcher.BeginInvoke(new Action(() => m_prevReceived = 0));

                    // Следующий файл
                    _StartDownload();
                };

                // Начало скачивания файла
                Directory.CreateDirectory(Path.GetDirectoryName(entry.FileName));
                // Creates the parent folders first, because the download writes straight to the
                // target path.
                http.DownloadFileAsync(new Uri(entry.URL), entry.FileName);
            }
        }

        // Определиить нужный размер файла для отображения при скачивании
        private string DetectSize(double value)
        {
            // Picks units by size: 2^30 bytes and up in Gb, 2^20 and up in Mb, and Kb below that.
            // For example, 1572864 gives "1.50Mb" and 2048 gives "2Kb".
            if (value >= 1073741824)    // Gb
                return string.Format("{0:0.00}Gb", value / 1024 / 1024 / 1024);
            else if (value >= 1048576)  // Mb
                return string.Format("{0:0.00}Mb", value / 1024 / 1024);
            else                        // Kb
                return string.Format("{0:0}Kb", value / 1024);
        }

        /// <summary>
        /// Called by `_StartDownload` and after each finished file. Hiding also reloads the account
        /// list, so `ComboxLoad` runs again after each file.
        /// </summary>
        private void ShowDownload(bool visible)
        {
            // Изменение боковых элементов
            if (visible)
            {
                DownloadBar.Visibility = Visibility.Visible;
                TaskbarProgress.ProgressState = TaskbarItemProgressState.Normal;

                btn_play.IsEnabled = false;
                btn_play.Visibility = Visibility.Hidden;

                labelmsg.Visibility = Visibility.Visible;
                labelmsg.Content = GetResourceValue<string>("m_DownloadInProgress");

                totalProgressGrid.Visibility = Visibility.Visible;
            }
            else
            {
                DownloadBar.Visibility = Visibility.Hidden;
                TaskbarProgress.ProgressState = TaskbarItemProgressState.None;

                // Сообщение
                labelmsg.Visibility = Visibility.Hidden;

                btn_play.IsEnabled = true;
                btn_play.Visibility = Visibility.Visible;

                totalProgressGrid.Visibility = Visibility.Hidden;

                ComboxLoad();
                RealmListLoad();
            }
        }
        #endregion

        #region Main window events
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.Cursor = Cursors.SizeAll;
                // `DragMove` returns only when the mouse button is released, so the move cursor
                // shows just during the drag.
                DragMove();
                this.Cursor = Cursors.Arrow;
            }
        }
        private void Btn_play_Click(object sender, RoutedEventArgs e) => Play();
        private void Btn_close_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

        private void Hyperlink_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            Hyperlink link = (Hyperlink)sender;
            Process.Start(link.NavigateUri.ToString());
        }

        private void TaskbarPlay_Click(object sender, EventArgs e) => Play();

        /// <summary>
        /// Prepares the client and starts it. Any failure here, including a missing selection with
        /// auto-login on, shows a message box and the game is not started.
        /// </summary>
        private void Play()
        {
            try
            {
                // Recomputes the executable path from the stored game folder before launch.
                UpdateGamePath(m_GamePath);

                if (!File.Exists(m_ConfigPath))
                    CreateConfig();

                // удаляем сессию, мало ли
                Path.Combine(m_GamePath, "Data", "data", "shmem").DeleteFile();
                Path.Combine(m_GamePath, "Data", "data", "CASCRepair.mrk").DeleteFile();

                // Комбо-бокс или нет
                string accountName = string.Empty;
                if (Configuration.Instance.AutoLogin)
                {
                    // This cast assumes a selected item. If none is selected, the access throws
                    // and the catch below shows the error instead of launching.
                    Configuration.Credentials account = (Configuration.Credentials)acc_list.SelectedItem;
                    // Builds a single setting line from the login, an ampersand and the password
                    // in the form `GetPasswordForLua` returns. The selected index is saved as the
                    // new favourite.
                    accountName = "SET accountName \"" + account.Login + "&" + account.GetPasswordForLua() + "\"";

                    Configuration.Instance.FavouriteAccount = acc_list.SelectedIndex;
                    Configuration.Save();
                }

                if (File.Exists(m_ConfigPath))
                {
                    File.SetAttributes(m_ConfigPath, FileAttributes.Normal);
                    // Drops any existing account list and portal lines, and drops account name
                    // lines too when auto-login is on. The insert below then adds fresh ones at
                    // the top. With auto-login off, the inserted second line is the empty
                    // `accountName` string.
                    List<string> lines = new List<string>(File.ReadLines(m_ConfigPath).Where(line => !line.Contains("accountList") && !line.Contains("SET portal")));
                    if (Configuration.Instance.AutoLogin)
                        lines = lines.Where(line => !line.Contains("accountName")).ToList();
                    lines.InsertRange(0, new string[] { "SET portal \"EU\"", accountName });
                    File.WriteAllLines(m_ConfigPath, lines);
                }

                // Minimises before starting the game. Disposing the `Process` object releases only
                // its handle, and the game keeps running.
                WindowState = WindowState.Minimized;
                using (Process go = new Process())
                {
                    go.StartInfo = new ProcessStartInfo(m_WoWExe);
                    go.Start();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ex.Source);
            }
        }

        /// <summary>
        /// Blurs this window with radius 15 while the given window is open. `ShowDialog` blocks, so
        /// the blur and background are restored only after it closes.
        /// </summary>
        private void ShowModalWithEffect(Window window)
        {
            BlurEffect effect = new BlurEffect();
            Brush prevBrush = Background;

            effect.Radius = 15;
            Effect = effect;

            window.Owner = this;
            window.ShowDialog();

            Effect = null;
            Background = prevBrush;
        }

        private void Btn_min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        /// <summary>
        /// Reacts when the right button is released: the window hides from the taskbar into a new
        /// tray icon.
        /// </summary>
        private void Btn_min_right(object sender, MouseButtonEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Released)
            {
                // A new tray icon is created on each right-click release; opening the window from it
                // disposes it again.
                System.Windows.Forms.NotifyIcon ni = new System.Windows.Forms.NotifyIcon
                {
                    Icon = new System.Drawing.Icon(Application.GetResourceStream(new Uri("pack://application:,,,/Resources/bfa/other/icon.ico")).Stream),
                    Visible = true
                };

                Hide();

                // Double-clicking restores the normal window state and removes the icon.
                ni.DoubleClick += (_s, _e) =>
                {
                    Show();
                    WindowState = WindowState.Normal;
                    ni.Dispose();
                };
                System.Windows.Forms.ContextMenu cm = new System.Windows.Forms.ContextMenu();
                // Open shows the window and removes the icon but keeps the window state. Exit
                // closes the main window.
                cm.MenuItems.Add(0, new System.Windows.Forms.MenuItem(GetResourceValue<string>("m_Open"), (_s, _e) => { Show_Click(_s, _e); ni.Dispose(); }));
                cm.MenuItems.Add(1, new System.Windows.Forms.MenuItem(GetResourceValue<string>("m_Exit"), new EventHandler(Exit_Click)));

                ni.ContextMenu = cm;
            }
        }

        /// <summary>
        /// Clears every file's attributes under the given folder and its subfolders. The try wraps
        /// the whole loop, so the first failure stops it silently.
        /// </summary>
        private void UncheckReadOnly(string path)
        {
            try
            {
                foreach (string f in Directory.EnumerateFiles(path, ".", SearchOption.AllDirectories))
                    File.SetAttributes(f, FileAttributes.Normal);
            }
            catch { }
        }

        /// <summary>
        /// Static, so callers need no window instance. It deletes Config.wtf and recreates it
        /// empty, and it uses the path set by `UpdateClient`.
        /// </summary>
        public static void ResetConfigFile()
        {
            try
            {
                m_ConfigPath.DeleteFile();
                if (!File.Exists(m_ConfigPath))
                    CreateConfig();
            }
            catch { }
        }

        protected void Show_Click(object sender, EventArgs e) => Show();
        protected void Exit_Click(object sender, EventArgs e) => Close();
        #endregion

        /// <summary>
        /// Retries while the old launcher file still exists. The pre-decrement allows at most 9
        /// attempts, with a 200 ms pause after each failure, about 1.8 seconds in total.
        /// </summary>
        private void TryToDeleteOldVersion()
        {
            int timeout = 10;
            while (--timeout > 0 && File.Exists(c_NormalLauncherName))
            {
                try
                {
                    c_NormalLauncherName.DeleteFile();
                }
                catch
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Reloads the accounts after the settings dialog closes, since it may have changed
        /// credentials or auto-login.
        /// </summary>
        private void Btn_settings_Click(object sender, RoutedEventArgs e)
        {
            ShowModalWithEffect(new Settings());
            ComboxLoad();
        }
        /// <summary>
        /// Toggles between the first two entries of `App.Languages`; a current language that
        /// matches neither is left unchanged.
        /// </summary>
        private void LangClick(object sender, RoutedEventArgs e)
        {
            var lang = App.Language;
            if (lang.Equals(App.Languages[0]))
                App.Language = App.Languages[1];
            else if (lang.Equals(App.Languages[1]))
                App.Language = App.Languages[0];
        }

        /// <summary>
        /// Opens the link with the shell, and any failure is swallowed.
        /// </summary>
        public static void OpenLink(string p_Link)
        {
            try
            {
                Process.Start(p_Link);
            }
            catch { }
        }

        private void VkClick(object sender, RoutedEventArgs e) => OpenLink("https://community.example/vk");

        private void Youtube_Click(object sender, RoutedEventArgs e) => OpenLink("https://community.example/youtube");

        private void Facebook_Click(object sender, RoutedEventArgs e) => OpenLink("https://community.example/facebook");

        private void Discord_Click(object sender, RoutedEventArgs e) => OpenLink("https://community.example/discord");

        /// <summary>
        /// Applies the saved language as soon as the window is initialised.
        /// </summary>
        private void OnInitialized(object sender, EventArgs e) => App.Language = Configuration.Instance.DefaultLanguage;

        private void MainClick(object sender, RoutedEventArgs e) => OpenLink(GetResourceValue<string>("m_siteLink"));
        private void ForumsClick(object sender, RoutedEventArgs e) => OpenLink(GetResourceValue<string>("m_forumLink"));
        private void ControlPanelClick(object sender, RoutedEventArgs e) => OpenLink(GetResourceValue<string>("m_cabinetLink"));
        private void NewsClick(object sender, RoutedEventArgs e) => OpenLink(GetResourceValue<string>("m_newsLink"));

        /// <summary>
        /// Writes a crash report next to the launcher, replacing any earlier crashlog.txt, then
        /// shows a message. The message language follows the installed UI culture, not the
        /// launcher's chosen language.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            bool isRussianLang = false;
            using (var stream = new StreamWriter("crashlog.txt"))
            {
                ComputerInfo compInfo = new ComputerInfo();
                stream.WriteLine($"OS: {compInfo.OSFullName} ({compInfo.OSVersion}) {(Environment.Is64BitOperatingSystem ? "x64" : "x32")}");
                stream.WriteLine($"Installed language: {compInfo.InstalledUICulture}");
                // Shifting by 30 gives whole gigabytes, rounded down. For example, 17179869184
                // bytes gives 16.
                stream.WriteLine($"Physical memory: total {compInfo.TotalPhysicalMemory >> 30}, available: {compInfo.AvailablePhysicalMemory >> 30}");
                stream.WriteLine($"Virtual memory: total {compInfo.TotalVirtualMemory >> 30}, available: {compInfo.AvailableVirtualMemory >> 30}");
                stream.WriteLine("Exception " + e.ToString());
                stream.WriteLine("Detail info " + ((Exception)e.ExceptionObject).ToString());
                
                isRussianLang = compInfo.InstalledUICulture.Name == "ru-RU";
            }
            MessageBox.Show(isRussianLang ? "Пожалуйста отправьте файл 'crashlog.txt' разработчикам" : "Please send 'crashlog.txt' to the developers!", "Crash", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// Picks the first merged dictionary loaded from the localisation folder. `First` throws if
        /// none is merged.
        /// </summary>
        private static ResourceDictionary _GetResourceDict() => Application.Current.Resources.MergedDictionaries.Where(d => d.Source != null && d.Source.OriginalString.StartsWith("Resources/Localization/lang.")).First();

        /// <summary>
        /// Casts the looked-up value to `T`, which throws if the resource has another type.
        /// </summary>
        public static T GetResourceValue<T>(string key) => (T)_GetResourceDict()[key];

        /// <summary>
        /// Initiate file infos downloading on background thread.
        /// </summary>
        public void LoadFileInfos()
        {
            // The lambda is async, so StartNew returns as soon as the first await is reached.
            // Hashing and queueing then continue on a pool thread, which is why UI updates go
            // through the Dispatcher. A failure shows its error and shuts down.
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    // The downloaded list is passed straight to `DownloadFileInfosCompleted` on
                    // the same pool thread, which hashes the files and starts the downloads.
                    var octokitResults = await Extensions.GitHubExt.ListContentsOctokit();
                    DownloadFileInfosCompleted(octokitResults);
                }
                catch (Exception ex)
                {
                    ShowErrorAndShutdown(ex);
                }
            });
        }
    }
}
