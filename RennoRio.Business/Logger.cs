using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace RennoRio.Business
{
    /// <summary>
    /// Collects log lines in memory and appends them every second to "NoteCaddy LOG.txt" and
    /// "NoteCaddy error_log.txt" in GlobalController.OutputPath.
    /// </summary>
    public static class Logger
    {
        private static readonly object lockObj = new object();
        private static readonly StringBuilder log = new StringBuilder();
        private static readonly StringBuilder errors = new StringBuilder();
        private static readonly Timer flushTimer = new Timer(FlushLogs, null, 1000, 1000);

        private static string LogFile { get { return GlobalController.OutputPath + "\\NoteCaddy LOG.txt"; } }
        private static string ErrorFile { get { return GlobalController.OutputPath + "\\NoteCaddy error_log.txt"; } }

        /// <summary>
        /// Writes the message when logging is on, or always when forced.
        /// </summary>
        public static void WriteLog(string message, bool isForce = false)
        {
            if (!GlobalController.IsLogging && !isForce)
                return;

            lock (lockObj)
            {
                log.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
            }
        }

        public static void WriteError(string message)
        {
            lock (lockObj)
            {
                errors.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
            }
        }

        /// <summary>
        /// Appends what was collected to the log files once the output folder is known; the state
        /// argument lets a timer call it.
        /// </summary>
        public static void FlushLogs(object state)
        {
            lock (lockObj)
            {
                if (GlobalController.OutputPath == null)
                    return;
                try
                {
                    if (log.Length > 0)
                        File.AppendAllText(LogFile, log.ToString());
                    if (errors.Length > 0)
                        File.AppendAllText(ErrorFile, errors.ToString());
                }
                catch (IOException)
                {
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    return;
                }
                log.Clear();
                errors.Clear();
            }
        }

        /// <summary>
        /// Shows the log files that exist to the user.
        /// </summary>
        public static void OpenLogFiles()
        {
            FlushLogs(null);
            foreach (string file in new[] { LogFile, ErrorFile })
            {
                try
                {
                    if (File.Exists(file))
                        Process.Start(file);
                }
                catch (Exception ex)
                {
                    WriteError("opening log file " + file + ": " + ex.Message);
                }
            }
        }
    }
}
