/*
 * Small extension helpers: deleting a file only when it exists, reading a stream's remaining
 * bytes, and choosing a TimeSpan format string.
 */
using System;
using System.IO;

namespace Launcher.Extensions
{
    public static class SystemExt
    {
        public static void DeleteFile(this string p_Path)
        {
            if (File.Exists(p_Path))
                File.Delete(p_Path);
        }

        public static byte[] ReadFileBytes(this Stream p_Stream)
        {
            using (var memory = new MemoryStream())
            {
                p_Stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// This returns a format string, not text: string.Format(t.Format(), t) on 2:05:07 gives
        /// 02:05:07.
        /// </summary>
        public static string Format(this TimeSpan p_Time) => p_Time.TotalHours >= 1 ? @"{0:hh\:mm\:ss}" : @"{0:mm\:ss}";
    }
}
