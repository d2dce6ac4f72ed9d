/*
 * Appends timestamped lines to one log file per month, under the target program's folder once Init
 * has run. Every Write takes the SyncRoot lock, runs the old-log cleanup the first time only,
 * creates the folder and appends a line. Any exception there is swallowed so logging never stops
 * an update. Cleanup is coordinated across processes by a named mutex taken without waiting, and
 * it deletes only monthly files older than the retention window. Until Init sets logDirectory,
 * writes go straight to the application's base directory.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace ZalteRen
{
    /// <summary>
    /// 升级执行器的日志工具。
    /// 日志写入 log\{主程序文件名无扩展}\update\EmbeddedUpdater_yyyyMM.log（位于主程序所在目录下）。
    /// 若尚未确定目标程序路径，以 AppDomain.CurrentDomain.BaseDirectory 兜底。
    /// 编码：UTF‑8 无 BOM。
    /// 滚动：按月命名，保留含当月在内的 6 个月份。CleanupOldLogs() 在 Mutex.WaitOne(0) 成功后
    /// 只删除文件名能解析为 yyyyMM 且月份早于保留窗口首月的文件。
    /// 写日志前都先获取 SyncRoot，避免多线程写日志时产生文件句柄竞争。
    /// </summary>
    internal static class UpdaterLogger
    {
        private const string LogFolderName = "log";
        private const string UpdateFolderName = "update";
        private const string FileNamePrefix = "EmbeddedUpdater_";
        private const string ErrorPrefix = "[ERROR] ";
        private const string FileExtension = ".log";
        private const int RetentionMonths = 6;
        private const string CleanupMutexName = "Global\\EvneNix_UpdateLogClean";

        /// <summary>
        /// SyncRoot guards logDirectory, cleanupDone and the file append, so lines from different
        /// threads are not interleaved.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// Set after the first cleanup attempt, whether or not that attempt deleted anything or got
        /// the mutex.
        /// </summary>
        private static bool cleanupDone;
        private static string logDirectory;

        /// <summary>根据待替换的主程序路径确定日志目录。</summary>
        public static void Init(string targetPath)
        {
            lock (SyncRoot)
            {
                string applicationDirectory = null;
                try
                {
                    // Path methods can throw on malformed paths; such a target falls back to the
                    // base directory and an "unknown" folder segment instead of failing.
                    applicationDirectory = string.IsNullOrEmpty(targetPath)
                        ? null
                        : Path.GetDirectoryName(targetPath);
                }
                catch (Exception)
                {
                    applicationDirectory = null;
                }

                if (string.IsNullOrEmpty(applicationDirectory))
                {
                    applicationDirectory = AppDomain.CurrentDomain.BaseDirectory;
                }

                string targetFileName = null;
                try
                {
                    targetFileName = string.IsNullOrEmpty(targetPath)
                        ? null
                        : Path.GetFileNameWithoutExtension(targetPath);
                }
                catch (Exception)
                {
                    targetFileName = null;
                }

                logDirectory = Path.Combine(
                    Path.Combine(
                        Path.Combine(applicationDirectory, LogFolderName),
                        SanitizeSegment(targetFileName)),
                    UpdateFolderName);
            }
        }

        public static void Info(string message)
        {
            Write(null, message);
        }

        public static void Error(string message)
        {
            Write(ErrorPrefix, message);
        }

        public static void Error(string message, Exception exception)
        {
            // The exception's ToString, including its stack trace, goes on the lines after the
            // message.
            Write(ErrorPrefix, exception == null ? message : message + Environment.NewLine + exception);
        }

        private static void Write(string errorPrefix, string message)
        {
            try
            {
                lock (SyncRoot)
                {
                    EnsureCleanedOnce();
                    var directory = string.IsNullOrEmpty(logDirectory)
                        ? AppDomain.CurrentDomain.BaseDirectory
                        : logDirectory;
                    Directory.CreateDirectory(directory);

                    // The name changes with the calendar month, so a new file starts with the
                    // first write of each month; the format matches what IsExpiredMonthFile
                    // parses.
                    var fileName = FileNamePrefix + DateTime.Now.ToString("yyyyMM", CultureInfo.InvariantCulture) + FileExtension;
                    // Each line holds the timestamp, [pid=N], the optional [ERROR] prefix and the
                    // message, ending with its own newline so appends stay one entry per line.
                    var line = string.Format(
                        CultureInfo.InvariantCulture,
                        "{0:yyyy-MM-dd HH:mm:ss} [pid={1}] {2}{3}{4}",
                        DateTime.Now,
                        GetCurrentProcessId(),
                        errorPrefix,
                        message,
                        Environment.NewLine);
                    File.AppendAllText(Path.Combine(directory, fileName), line, Utf8NoBom);
                }
            }
            catch (Exception)
            {
                // 日志不能反过来影响升级流程
            }
        }

        private static void EnsureCleanedOnce()
        {
            if (cleanupDone)
            {
                return;
            }

            // Runs under SyncRoot from Write, so at most one cleanup runs per process.
            CleanupOldLogs();

            // 首次非阻塞清理完成即视为本进程完成，避免每条日志反复扫描目录。
            cleanupDone = true;
        }

        private static void CleanupOldLogs()
        {
            var directory = string.IsNullOrEmpty(logDirectory)
                ? AppDomain.CurrentDomain.BaseDirectory
                : logDirectory;

            if (!Directory.Exists(directory))
            {
                return;
            }

            var now = DateTime.Now;
            // The window starts RetentionMonths - 1 months before the first day of the current
            // month. In March that is the previous October, so October through March are kept and
            // September and older are deleted.
            var firstKeptMonth = new DateTime(now.Year, now.Month, 1).AddMonths(-(RetentionMonths - 1));
            Mutex cleanupMutex = null;
            var cleanupMutexHeld = false;

            try
            {
                try
                {
                    cleanupMutex = new Mutex(false, CleanupMutexName);
                    // WaitOne(0) does not wait. If another process holds the mutex, this one skips
                    // cleanup, and cleanupDone still stops it from retrying later in this run.
                    cleanupMutexHeld = cleanupMutex.WaitOne(0);
                }
                catch (Exception)
                {
                    // Mutex 只是本地日志目录的清理协调；异常时仍继续清理，不能影响升级日志写入和流程继续。
                    cleanupMutexHeld = true;
                }

                if (!cleanupMutexHeld)
                {
                    return;
                }

                foreach (var file in Directory.GetFiles(directory, FileNamePrefix + "*" + FileExtension))
                {
                    var fileName = Path.GetFileName(file);
                    if (!IsExpiredMonthFile(fileName, firstKeptMonth))
                    {
                        continue;
                    }

                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
                        // 正在被占用或权限不足的旧日志留待下次运行时再尝试清理。
                    }
                }
            }
            catch (Exception)
            {
                // 清理不能阻塞后续日志写入。
            }
            finally
            {
                if (cleanupMutex != null)
                {
                    // ReleaseMutex is called only when the mutex was acquired, because releasing a
                    // mutex this thread does not own throws.
                    if (cleanupMutexHeld)
                    {
                        try
                        {
                            cleanupMutex.ReleaseMutex();
                        }
                        catch (Exception)
                        {
                            // 释放失败不得影响升级流程。
                        }
                    }

                    cleanupMutex.Dispose();
                }
            }
        }

        private static bool IsExpiredMonthFile(string fileName, DateTime firstKeptMonth)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            if (!fileName.StartsWith(FileNamePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!fileName.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Only a six-character middle is considered, so a name like
            // EmbeddedUpdater_yyyyMM_1.log, with an eight-character middle, is never deleted.
            var monthLength = fileName.Length - FileNamePrefix.Length - FileExtension.Length;
            if (monthLength != 6)
            {
                return false;
            }

            DateTime fileMonth;
            if (!DateTime.TryParseExact(
                fileName.Substring(FileNamePrefix.Length, monthLength),
                "yyyyMM",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out fileMonth))
            {
                return false;
            }

            // fileMonth parses to the first day of its month, the same form as firstKeptMonth, so
            // the comparison works on whole months.
            return fileMonth < firstKeptMonth;
        }

        /// <summary>
        /// Returned as text so that a failure can fall back to "0" inside the line format.
        /// </summary>
        private static string GetCurrentProcessId()
        {
            try
            {
                return Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return "0";
            }
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_', e.g. " a:b " becomes "a_b"; a null,
        /// empty or blank name becomes "unknown" so the folder segment is never empty.
        /// </summary>
        private static string SanitizeSegment(string segment)
        {
            if (string.IsNullOrEmpty(segment))
            {
                return "unknown";
            }

            var value = segment.Trim();
            var invalidChars = Path.GetInvalidFileNameChars();
            for (var index = 0; index < invalidChars.Length; index++)
            {
                value = value.Replace(invalidChars[index], '_');
            }

            return value.Length == 0 ? "unknown" : value;
        }
    }
}
