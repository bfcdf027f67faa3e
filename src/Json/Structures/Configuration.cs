/*
 * Keeps the launcher's settings as a lazily created singleton backed by config.json in the current
 * directory. The first Instance access reads that file, or starts from defaults when it is absent.
 * Save writes the cached instance back, and Delete removes the file and drops the cache so the
 * next access reloads.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Launcher.Extensions;

namespace Launcher.Json.Structures
{
    public class Configuration
    {
        private const string c_FileName = "config.json";

        private static Configuration s_Instance;

        public static Configuration Instance
        {
            get
            {
                if (s_Instance == null)
                    s_Instance = File.Exists(c_FileName) ? Serializer.Deserialize<Configuration>(File.ReadAllText(c_FileName)) : new Configuration();
                return s_Instance;
            }
        }

        public CultureInfo DefaultLanguage { get; set; }
        public string GameFolder { get; set; }
        public List<Credentials> LoginCredentials { get; set; } = new List<Credentials>();
        public bool AutoLogin { get; set; }
        public int FavouriteAccount { get; set; }

        public static void Save() => File.WriteAllText(c_FileName, Serializer.Serialize(Instance));

        public static void Delete()
        {
            c_FileName.DeleteFile();
            s_Instance = null;
        }

        public class Credentials
        {
            public string Login { get; set; }
            public string Password { get; set; }

            public override string ToString() => Login;

            /// <summary>
            /// Backslashes are doubled before quotes are escaped, so the backslash added for a
            /// quote is not doubled again: p\a"ss becomes p\\a\"ss.
            /// </summary>
            public string GetPasswordForLua() => Password.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
