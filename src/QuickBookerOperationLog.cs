/*
 * Keeps an appended text log and a folder of saved page dumps under the log subfolder of the app
 * settings folder, and rotates both through numbered generations. logInit must run first, because
 * write and writeDownloadFile use the paths it stores in static fields. write and rotate share
 * syncLogFile, so a rotation cannot move the log while a line is being written. Dump writes use
 * their own lock. Each log line is stamped with the local time and both the OS and managed thread
 * ids.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace quickBooker
{
    class QuickBookerOperationLog
    {
        private static object syncLogFile = new Object();
        private static object syncDownloadFile = new Object();
        /// <summary>
        /// Three generations are kept: the current log and folder, plus those numbered 1 and 2.
        /// </summary>
        private const int NUMBER_OF_LOG_GENERATION = 3;
        private const string LOG_FILE_PREFIX = "fvrtchr";
        private const string LOG_FILE_EXTENSION = ".log";
        private const string LOG_SUBDIR = @"log\";
        private const string DOWNLOAD_SUBDIR_PREFIX = "download";
        private static string logFile;
        private static string downloadFileDir;

        public static void logInit()
        {
            // LOG_SUBDIR ends in a backslash, so the plain string concatenations below form valid
            // paths inside the folder.
            string logFileDir = Path.Combine(Util.GetAppSettingPath(), LOG_SUBDIR);
            if (!Directory.Exists(logFileDir))
            {
                // Both folders are created on demand. The log file itself is only created by the
                // first write.
                Directory.CreateDirectory(logFileDir);
            }
            logFile = logFileDir + LOG_FILE_PREFIX + LOG_FILE_EXTENSION;
            downloadFileDir = logFileDir + DOWNLOAD_SUBDIR_PREFIX;
            if (!Directory.Exists(downloadFileDir))
            {
                Directory.CreateDirectory(downloadFileDir);
            }
        }

        public static void rotate()
        {
            string logFileDir = Path.Combine(Util.GetAppSettingPath(), LOG_SUBDIR);
            lock (syncLogFile)
            {
                // Shifts from the oldest slot down. With 3 generations it deletes log 2 and moves
                // log 1 to log 2, then moves the current log to log 1. The download folders shift
                // the same way.
                int iLogGeneration = NUMBER_OF_LOG_GENERATION - 1;
                string destLogFile = logFileDir + LOG_FILE_PREFIX + iLogGeneration.ToString() + LOG_FILE_EXTENSION;
                string sourceLogFile;
                string destDownloadDir = logFileDir + DOWNLOAD_SUBDIR_PREFIX + iLogGeneration.ToString();
                string sourceDownloadDir;
                while (iLogGeneration > 0)
                {
                    --iLogGeneration;
                    if (iLogGeneration == 0)
                    {
                        sourceLogFile = logFileDir + LOG_FILE_PREFIX + LOG_FILE_EXTENSION;
                        sourceDownloadDir = logFileDir + DOWNLOAD_SUBDIR_PREFIX;
                    }
                    else
                    {
                        sourceLogFile = logFileDir + LOG_FILE_PREFIX + iLogGeneration.ToString() + LOG_FILE_EXTENSION;
                        sourceDownloadDir = logFileDir + DOWNLOAD_SUBDIR_PREFIX + iLogGeneration.ToString();
                    }
                    // One try covers all four steps. A failure skips the rest of this generation,
                    // but the loop still goes on to the next younger one.
                    try
                    {
                        if (File.Exists(destLogFile))
                        {
                            File.Delete(destLogFile);
                        }
                        if (File.Exists(sourceLogFile))
                        {
                            File.Move(sourceLogFile, destLogFile);
                        }
                        if (Directory.Exists(destDownloadDir))
                        {
                            Directory.Delete(destDownloadDir, true);
                        }
                        if (Directory.Exists(sourceDownloadDir))
                        {
                            Directory.Move(sourceDownloadDir, destDownloadDir);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // The source just moved away becomes the destination for the next younger
                    // generation.
                    destLogFile = sourceLogFile;
                    destDownloadDir = sourceDownloadDir;
                }
            }
        }

        public static void write(string msg)
        {
            lock (syncLogFile)
            {
                // Each line is a bracketed local timestamp, then {osThreadId,managedThreadId}, a
                // space, and the message.
                string date = DateTime.Now.ToString("[yyyy/MM/dd HH:mm:ss]");
                int managedThreadId = Thread.CurrentThread.ManagedThreadId;
                int osThreadId = AppDomain.GetCurrentThreadId();
                string threadIds = "{" + osThreadId.ToString() + "," + managedThreadId.ToString() + "}";
                // The writer opens in append mode and is closed for every line, so each entry is
                // on disk before the lock is released. If logInit has not run, logFile is null and
                // the constructor throws.
                StreamWriter logSw = new StreamWriter(logFile, true);
                logSw.WriteLine(date + threadIds + " " + msg);
                logSw.Close();
            }
        }

        /// <summary>
        /// Overwrites any earlier dump with the same file name. A failed write is caught, and the
        /// path is returned either way.
        /// </summary>
        public static string writeDownloadFile(string fileContent, string fileName)
        {
            string downloadFilePath = Path.Combine(downloadFileDir, fileName);
            lock (syncDownloadFile)
            {
                try
                {
                    StreamWriter dlFileSw = new StreamWriter(downloadFilePath, false);
                    dlFileSw.Write(fileContent);
                    dlFileSw.Close();
                }
                catch (Exception ex)
                {
                    ex.ToString();
                }
            }
            return downloadFilePath;
        }
    }
}
