/*
 * Appends timestamped lines to the debug output and to a trace file. The file path is worked out
 * once, on the first call: under LocalApplicationData in a fixed subfolder, or beside the assembly
 * when that folder is unavailable. Failures while creating the directory or writing the file are
 * ignored, and a lock serializes appends, since the dialog thread logs too.
 */
using System;
using System.IO;
using System.Reflection;

namespace SamlAuthWB
{
    static class Log
    {
        static readonly object Lock = new object();
        static string LogPath = string.Empty;

        public static void Write(string format, params object[] args)
        {
            // Errors from string.Format are not caught, unlike file errors.
            string s = DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss.fff]") + " [SamlAuthWB] " + string.Format(format, args) + "\n";
            Windows.Api.OutputDebugString(s);

            if (string.IsNullOrEmpty(LogPath))
            {
                LogPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                if (string.IsNullOrEmpty(LogPath))
                    LogPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                else
                    LogPath = Path.Combine(LogPath, "ZalmeLor");

                LogPath = Path.Combine(LogPath, @"logs\trace\SamlAuthWB.log");
            }

            string DirectoryName = Path.GetDirectoryName(LogPath);
            try
            {
                if (!Directory.Exists(DirectoryName))
                {
                    Directory.CreateDirectory(DirectoryName);
                }
            }
            catch(Exception)
            {

            }

            // The lock covers only the file append; the path is computed before it.
            lock (Lock)
            {
                try
                {
                    File.AppendAllText(LogPath, s);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
