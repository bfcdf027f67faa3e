/*
 * Tests saving, reloading and deleting config.json, the Lua password escaping, deleting files that
 * may be absent, reading news JSON and the choice of TimeSpan format.
 */
using System;
using System.Globalization;
using System.IO;
using Launcher.Extensions;
using Launcher.Json;
using Launcher.Json.Structures;
using Xunit;

namespace Launcher.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void Configuration_IsSavedToConfigJsonReadBackAndDeleted()
        {
            string previous = Environment.CurrentDirectory;
            // Configuration uses the relative path config.json, so the test runs in a fresh temp
            // folder and restores the previous directory in finally.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            try
            {
                // Clears any instance cached by earlier code, so the values below go into a fresh
                // default one.
                Configuration.Delete();
                Configuration.Instance.DefaultLanguage = new CultureInfo("ru-RU");
                Configuration.Instance.GameFolder = @"C:\Games\DraleNia";
                Configuration.Instance.LoginCredentials.Add(new Configuration.Credentials { Login = "first", Password = "one" });
                Configuration.Instance.LoginCredentials.Add(new Configuration.Credentials { Login = "second", Password = "two" });
                Configuration.Instance.AutoLogin = true;
                Configuration.Instance.FavouriteAccount = 1;
                Configuration.Save();
                string saved = File.ReadAllText("config.json");

                // Deleting drops both the file and the cache, so the next Instance access builds
                // defaults: GameFolder null and an empty account list.
                Configuration.Delete();
                Assert.False(File.Exists("config.json"));
                Assert.Null(Configuration.Instance.GameFolder);
                Assert.Empty(Configuration.Instance.LoginCredentials);

                // The assertions above cached a default instance; deleting again makes the next
                // access read the file written back here.
                Configuration.Delete();
                File.WriteAllText("config.json", saved);
                var read = Configuration.Instance;
                Assert.Equal("ru-RU", read.DefaultLanguage.Name);
                Assert.Equal(@"C:\Games\DraleNia", read.GameFolder);
                // Credentials.ToString returns Login, so this checks that both names and their
                // order survive the round trip.
                Assert.Equal(new[] { "first", "second" }, read.LoginCredentials.ConvertAll(c => c.ToString()));
                Assert.Equal("two", read.LoginCredentials[1].Password);
                Assert.True(read.AutoLogin);
                Assert.Equal(1, read.FavouriteAccount);
            }
            finally
            {
                Configuration.Delete();
                Environment.CurrentDirectory = previous;
            }
        }

        [Fact]
        public void GetPasswordForLua_EscapesBackslashAndQuote()
        {
            var credentials = new Configuration.Credentials { Login = "a", Password = @"p\a""ss" };
            // The strings are verbatim: the password p\a"ss must come back as p\\a\"ss.
            Assert.Equal(@"p\\a\""ss", credentials.GetPasswordForLua());
        }

        [Fact]
        public void DeleteFile_RemovesAPresentFileAndIgnoresAnAbsentOne()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            path.DeleteFile();
            // A path inside a missing folder is skipped too, since File.Exists is false;
            // File.Delete alone would throw DirectoryNotFoundException there.
            Path.Combine(path, "missing", "file").DeleteFile();

            File.WriteAllText(path, "x");
            path.DeleteFile();
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void Serializer_ReadsNewsJson()
        {
            var news = Serializer.Deserialize<News[]>("[{\"HotNews\":true,\"Language\":\"ru-RU\",\"Title\":\"T\",\"Text\":\"Body\",\"Link\":\"https://community.example/n/1\"}]");
            Assert.True(news[0].HotNews);
            Assert.Equal("ru-RU", news[0].Language);
            Assert.Equal("T", news[0].Title);
            Assert.Equal("Body", news[0].Text);
            Assert.Equal("https://community.example/n/1", news[0].Link);
        }

        [Fact]
        public void TimeSpanFormat_ShowsHoursOnlyWhenThereAreAny()
        {
            var minutes = new TimeSpan(0, 5, 7);
            var hours = new TimeSpan(2, 5, 7);
            // 0:05:07 is under one hour, so mm:ss gives 05:07; 2:05:07 takes the hh:mm:ss branch.
            Assert.Equal("05:07", string.Format(minutes.Format(), minutes));
            Assert.Equal("02:05:07", string.Format(hours.Format(), hours));
        }
    }
}
