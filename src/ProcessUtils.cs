/*
 * Helpers the updater uses to wait for the bound main process to leave, to launch an executable,
 * and to check that a launch survives. WaitForExit polls TryGetProcessPath and IsRunning every 200
 * ms, using IsSamePath to make sure the pid still belongs to the target file. It force-kills only
 * after re-checking the path once the timeout passes. TryStart and TryStartAndVerify both launch
 * through the shell with the executable's own folder as working directory; the verify variant then
 * sleeps and reports whether the child is still alive.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace ZalteRen
{
    /// <summary>
    /// 进程相关的辅助方法。
    /// </summary>
    internal static class ProcessUtils
    {
        public const string PostUpdateCleanupArgument = "--post-update-cleanup";

        /// <summary>
        /// 获取指定 pid 进程的可执行文件路径。
        /// pid 小于等于 0、进程不存在或路径无法读取时返回 false。
        /// </summary>
        public static bool TryGetProcessPath(int pid, out string path)
        {
            // path is set to null up front so the early false returns hand back null.
            path = null;
            if (pid <= 0)
            {
                return false;
            }

            try
            {
                // Any failure is swallowed by the catch below and reported as false: no process
                // with that id, access denied, or a 32/64-bit mismatch when reading MainModule.
                using (var process = Process.GetProcessById(pid))
                {
                    path = process.MainModule == null ? null : process.MainModule.FileName;
                    return !string.IsNullOrEmpty(path);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 按进程是否存在判断，而不是按能否读到可执行路径：
        /// 位数不同或无权访问时路径读不到，但进程仍在运行。
        /// </summary>
        public static bool IsRunning(int pid)
        {
            if (pid <= 0)
            {
                return false;
            }

            try
            {
                // GetProcessById throws ArgumentException only when no process has that id, so
                // that case alone means not running. Any other exception, such as access denied on
                // HasExited, counts as still running so callers keep waiting rather than assume it
                // is gone.
                using (var process = Process.GetProcessById(pid))
                {
                    return !process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// 判断两个路径是否指向同一个文件（忽略大小写与尾部分隔符）。
        /// pid 复用时主程序路径可能已被其它进程持有，此比对作为防护：
        /// 仅当进程可执行路径与待升级目标路径一致时才会结束该进程。
        /// </summary>
        public static bool IsSamePath(string left, string right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
            {
                return false;
            }

            // Both sides go through Normalize, so "c:\app\A.EXE" and "C:\App\a.exe\" compare
            // equal; null or empty on either side is never a match.
            return string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 等待主程序退出。退出不及时则强制结束进程。
        /// 强制结束前会先二次确认该 pid 当前仍指向升级目标路径，
        /// 避免 pid 复用导致的误杀；路径不匹配则抛出异常。
        /// </summary>
        public static bool WaitForExit(int pid, string expectedPath, int timeoutMilliseconds)
        {
            // A pid of zero or less means no process was bound (UpdaterOptions leaves it 0 when
            // --pid is missing or invalid), so there is nothing to wait for.
            if (pid <= 0)
            {
                return true;
            }

            var stopwatch = Stopwatch.StartNew();
            // Returns true when the process disappears before the timeout and false when it had to
            // be killed, and throws InvalidOperationException if the pid now runs a different
            // executable. A timeout of zero or less skips polling and goes straight to the kill
            // step.
            while (stopwatch.ElapsedMilliseconds < timeoutMilliseconds)
            {
                string currentPath;
                // When the path can't be read the process may still be running (bitness or
                // rights), so only IsRunning decides that it has exited; otherwise the loop keeps
                // waiting.
                if (!TryGetProcessPath(pid, out currentPath))
                {
                    if (!IsRunning(pid))
                    {
                        return true;
                    }
                }
                else if (!IsSamePath(currentPath, expectedPath))
                {
                    throw new InvalidOperationException(
                        string.Format(
                            "进程 {0} 的可执行文件路径为 {1}，与待替换目标 {2} 不一致，",
                            pid,
                            currentPath,
                            expectedPath) + "已中止升级以保证同机其它实例安全。");
                }

                Thread.Sleep(200);
            }

            // The path is read again right before Kill because the process could have exited and
            // its pid been reused during the last sleep.
            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    var currentPath = process.MainModule == null ? null : process.MainModule.FileName;
                    if (!IsSamePath(currentPath, expectedPath))
                    {
                        throw new InvalidOperationException(
                            string.Format("进程 {0} 的可执行文件路径与待替换目标不一致，已中止升级。", pid));
                    }

                    process.Kill();
                    process.WaitForExit(5000);
                }

                UpdaterLogger.Info(string.Format("等待超时，已强制结束进程 {0}", pid));
                return false;
            }
            catch (InvalidOperationException)
            {
                // Rethrows the path-mismatch error unchanged so the generic handler below does not
                // wrap it in a second message.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure (lookup, reading MainModule, Kill) is logged and turned into
                // InvalidOperationException carrying the timeout and the original message.
                UpdaterLogger.Error(string.Format("强制结束进程 {0} 失败", pid), ex);
                throw new InvalidOperationException(
                    string.Format("主程序进程 {0} 未在 {1} 毫秒内退出，且无法结束：{2}", pid, timeoutMilliseconds, ex.Message));
            }
        }

        public static bool TryStart(string filePath)
        {
            return TryStart(filePath, null);
        }

        /// <summary>
        /// Returns false when the file is missing or the launch throws; true only means
        /// Process.Start returned without error, not that the program kept running.
        /// </summary>
        public static bool TryStart(string filePath, string arguments)
        {
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
            {
                return false;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    Arguments = arguments ?? string.Empty,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(filePath),
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Normal
                });
                return true;
            }
            catch (Exception ex)
            {
                UpdaterLogger.Error("启动主程序失败：" + filePath, ex);
                return false;
            }
        }

        /// <summary>
        /// 启动主程序并确认它能真正运行起来。
        ///
        /// 如果主程序在设定的观察时间内直接退出（典型原因是新版本文件损坏、
        /// 依赖缺失或安全策略拦截），返回 false，由调用方触发回滚。
        /// </summary>
        public static bool TryStartAndVerify(string filePath, int verifyMilliseconds)
        {
            return TryStartAndVerify(filePath, verifyMilliseconds, null);
        }

        public static bool TryStartAndVerify(string filePath, int verifyMilliseconds, string arguments)
        {
            Process started;
            try
            {
                // Unlike TryStart there is no File.Exists check; a missing file makes
                // Process.Start throw, which is logged and returned as false.
                started = Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    Arguments = arguments ?? string.Empty,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(filePath),
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Normal
                });
            }
            catch (Exception ex)
            {
                UpdaterLogger.Error("启动主程序失败：" + filePath, ex);
                return false;
            }

            // With UseShellExecute, Process.Start can return null when no new process is handed
            // back, and that counts as a failed start.
            if (started == null)
            {
                return false;
            }

            using (started)
            {
                // A verifyMilliseconds of zero or less falls back to 1500 ms; the program counts
                // as started only if it has not exited by the end of that wait.
                Thread.Sleep(verifyMilliseconds <= 0 ? 1500 : verifyMilliseconds);

                try
                {
                    return !started.HasExited;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 使用路径分隔符统一目录比较。路径解析失败时只做安全兜底，
        /// 不能把路径识别错误当成“相同路径”导致误判。
        /// </summary>
        private static string Normalize(string path)
        {
            try
            {
                // GetFullPath resolves relative parts and the trailing separators are then
                // trimmed, e.g. "C:\App\.\a.exe\" becomes "C:\App\a.exe".
                return System.IO.Path.GetFullPath(path).TrimEnd('\\', '/');
            }
            catch (Exception)
            {
                // A path GetFullPath rejects only loses surrounding whitespace, so it can match
                // nothing but the same text (ignoring case), never a different resolved path.
                return path.Trim();
            }
        }
    }
}
