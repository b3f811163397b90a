using System;
using System.IO;

namespace Launcher.assets
{
    /// <summary>
    /// Log do launcher: linhas com data e hora, acrescentadas ao arquivo de log na pasta de dados
    /// do launcher. Chamado também do thread pool; registrar nunca lança exceção.
    /// </summary>
    internal static class Log
    {
        private static readonly object Sync = new object();
        private static string FilePath;

        /// <summary>
        /// Resolves the log file once; until then, and when the folder can't be had, lines are
        /// dropped.
        /// </summary>
        public static void Init()
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Config.ApplicationDataFolder);
                Directory.CreateDirectory(folder);
                FilePath = Path.Combine(folder, "launcher.log");
                Info("Launcher iniciado.");
            }
            catch
            { }
        }

        public static void Info(string message)
        {
            Write("INFO ", message);
        }

        public static void Error(string message)
        {
            Write("ERRO ", message);
        }

        public static void Error(string message, Exception ex)
        {
            Write("ERRO ", message + (ex == null ? string.Empty : Environment.NewLine + ex));
        }

        private static void Write(string level, string message)
        {
            try
            {
                if (FilePath == null) return;
                lock (Sync)
                {
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + message + Environment.NewLine);
                }
            }
            catch
            { }
        }
    }
}
