/*
 * Swaps the main program's executable for a downloaded one while keeping a way back. Validate and
 * IsPackageNewer vet the package first. Replace then stages it as <target>.incoming in the
 * target's folder, renames the target to <target>.backup and renames the staged file into place.
 * TryRollback puts the backup back when the new version fails to start, and TryDeleteBackup
 * removes it once the new version runs. All of them derive the same backup and incoming names from
 * the target path, so leftovers from a failed run are found and cleared the next time.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ZalteRen
{
    /// <summary>
    /// 主程序可执行文件的“备份 / 替换 / 回滚”工具。
    ///
    /// 这是核心安全机制：
    /// 1. 替换前先把原文件通过 File.Move 改名为 &lt;原文件&gt;.backup；
    /// 2. 用新版本文件覆盖 &lt;原文件&gt;；
    /// 3. 新版本启动失败时，把 .backup 改名回原文件名，实现回滚；
    /// 4. 新版本启动成功后再删除 .backup。
    /// </summary>
    internal static class ProgramReplacer
    {
        /// <summary>备份文件后缀。</summary>
        public const string BackupSuffix = ".backup";

        /// <summary>准备好、尚未覆盖目标文件的新版本暂存名。</summary>
        public const string IncomingSuffix = ".incoming";

        /// <summary>
        /// The backup sits beside the target, e.g. D:\App\a.exe gives D:\App\a.exe.backup, so
        /// renaming to it stays on the same volume.
        /// </summary>
        public static string GetBackupPath(string targetPath)
        {
            return targetPath + BackupSuffix;
        }

        /// <summary>
        /// 校验新版本文件是否可用于替换：必须真正存在、且为合法的 Windows 可执行文件。
        /// </summary>
        public static void Validate(string targetPath, string packagePath, out string error)
        {
            // error stays null on success. The checks run in order and the first failing one sets
            // the message and stops, so a missing target is reported even if the package is also
            // bad.
            error = null;

            if (!File.Exists(targetPath))
            {
                error = "待替换的主程序不存在：" + targetPath;
                return;
            }

            if (!File.Exists(packagePath))
            {
                error = "新版本文件不存在（下载可能未完成）：" + packagePath;
                return;
            }

            var length = new FileInfo(packagePath).Length;
            if (length <= 0)
            {
                error = "新版本文件长度为 0：" + packagePath;
                return;
            }

            if (!LooksLikePortableExecutable(packagePath))
            {
                error = "新版本文件不是有效的 Windows 可执行文件：" + packagePath;
                return;
            }
        }

        /// <summary>
        /// 比较新旧版本号：返回 true 表示新文件版本号更高（应当升级）。
        /// 版本号读不出来或无法比较时返回 true（沿用主程序自身的更新判定结果，不做二次否决）。
        /// </summary>
        public static bool IsPackageNewer(string targetPath, string packagePath, out bool comparable)
        {
            comparable = false;
            try
            {
                // FileVersion comes from the file's version resource; for a file without one it is
                // null, and Version.TryParse then fails into the "true, not comparable" branch.
                var targetVersion = FileVersionInfo.GetVersionInfo(targetPath).FileVersion;
                var packageVersion = FileVersionInfo.GetVersionInfo(packagePath).FileVersion;

                Version target;
                Version package;
                if (!Version.TryParse(targetVersion, out target) || !Version.TryParse(packageVersion, out package))
                {
                    // 版本号不可解析（例如带日期后缀）时，依旧以主程序的更新判定为准。
                    return true;
                }

                comparable = true;
                return package > target;
            }
            catch (Exception ex)
            {
                UpdaterLogger.Error("比较新旧版本号失败", ex);
                return true;
            }
        }

        /// <summary>
        /// 执行完整的备份 + 替换。目标文件被锁定等异常会向上抛出，
        /// 由调用方决定是否回滚。
        /// </summary>
        public static void Replace(string targetPath, string packagePath, Action<string> status)
        {
            var backupPath = GetBackupPath(targetPath);
            var directory = Path.GetDirectoryName(targetPath);
            // A target with no directory part (a bare file name or a root) leaves no folder to
            // stage in, so the method stops before touching any file.
            if (string.IsNullOrEmpty(directory))
            {
                throw new InvalidOperationException("无法确定目标程序所在目录：" + targetPath);
            }

            var incomingPath = Path.Combine(directory, Path.GetFileName(targetPath) + IncomingSuffix);

            // 若上一次升级留下了残缺的暂存文件或备份文件，先清理掉，避免影响本次判断
            if (File.Exists(backupPath))
            {
                UpdaterLogger.Info("发现上一次升级遗留的备份文件，先删除：" + backupPath);
                DeleteOrThrow(backupPath);
            }

            if (File.Exists(incomingPath))
            {
                DeleteOrThrow(incomingPath);
            }

            // 先把新版本复制到同目录的暂存文件，确保后续两次移动均在同一磁盘卷上。
            try
            {
                Report(status, "正在写入新版本文件...");
                // Copy overwrites, and on failure the partial copy is removed; the target is still
                // unchanged at this point.
                File.Copy(packagePath, incomingPath, true);
            }
            catch (Exception ex)
            {
                UpdaterLogger.Error("写入新版本文件失败（原程序未改动）", ex);
                TryDelete(incomingPath);
                throw;
            }

            // 接着把原程序改名为备份（文件被占用会在此处抛 IOException）
            Report(status, "正在备份原程序文件...");
            UpdaterLogger.Info("备份：" + targetPath + " -> " + backupPath);
            // If this rename throws, the exception leaves the method with the target still at its
            // original name and no backup made.
            File.Move(targetPath, backupPath);

            // 最后把新版本文件放到原位置
            try
            {
                // From here the target name is free; if the staged file can't be renamed in,
                // RestoreBackup moves the backup back before the error is rethrown.
                File.Move(incomingPath, targetPath);
            }
            catch (Exception moveEx)
            {
                UpdaterLogger.Error("替换程序文件失败，准备回滚", moveEx);
                Report(status, "替换失败，正在回滚...");
                RestoreBackup(targetPath, incomingPath);
                throw;
            }

            UpdaterLogger.Info("主程序文件替换完成");
        }

        /// <summary>
        /// 新版本启动失败时调用：把备份文件改名回去，还原原程序。
        /// 返回是否成功回滚。
        /// </summary>
        public static bool TryRollback(string targetPath)
        {
            // Without a backup there is nothing to restore, so the result is false; this also
            // covers a Replace that failed before the target was renamed.
            var backupPath = GetBackupPath(targetPath);
            if (!File.Exists(backupPath))
            {
                return false;
            }

            try
            {
                // The incoming path is rebuilt exactly as Replace builds it so a leftover staged
                // file is cleared too; with no directory part that step is skipped.
                var directory = Path.GetDirectoryName(targetPath);
                var incomingPath = string.IsNullOrEmpty(directory)
                    ? null
                    : Path.Combine(directory, Path.GetFileName(targetPath) + IncomingSuffix);
                RestoreBackup(targetPath, incomingPath);
                UpdaterLogger.Info("新版本启动失败，已回滚到备份文件");
                return true;
            }
            catch (Exception ex)
            {
                UpdaterLogger.Error("回滚失败", ex);
                return false;
            }
        }

        /// <summary>升级成功后删除备份文件。</summary>
        public static void TryDeleteBackup(string targetPath)
        {
            // A missing backup is a no-op and a failed delete is only logged; Replace clears such
            // a leftover at the start of the next update.
            var backupPath = GetBackupPath(targetPath);
            if (!File.Exists(backupPath))
            {
                return;
            }

            try
            {
                File.Delete(backupPath);
                UpdaterLogger.Info("已删除备份文件：" + backupPath);
            }
            catch (Exception ex)
            {
                UpdaterLogger.Error("删除备份文件失败（可忽略）：" + backupPath, ex);
            }
        }

        private static void RestoreBackup(string targetPath, string incomingPath)
        {
            // The order matters: the file at the target name is removed before the move because
            // File.Move cannot overwrite. If that delete fails (TryDelete only logs), the final
            // Move throws to the caller.
            if (!string.IsNullOrEmpty(incomingPath) && File.Exists(incomingPath))
            {
                TryDelete(incomingPath);
            }

            if (File.Exists(targetPath))
            {
                // 若新版本文件已经放到了原位置，先删掉它
                TryDelete(targetPath);
            }

            File.Move(GetBackupPath(targetPath), targetPath);
        }

        /// <summary>
        /// Wraps any delete failure in an IOException naming the path, keeping the original
        /// exception as the inner one.
        /// </summary>
        private static void DeleteOrThrow(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                throw new IOException("删除文件失败：" + path + "（" + ex.Message + "）", ex);
            }
        }

        /// <summary>
        /// Best-effort delete for cleanup steps where a leftover file must not stop the steps that
        /// follow.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                UpdaterLogger.Error("删除文件失败（继续后续步骤）：" + path, ex);
            }
        }

        /// <summary>简易校验：文件以 "MZ" 开头、不短于 64 字节且带有 PE 签名，视为可用的 Windows 可执行文件。</summary>
        private static bool LooksLikePortableExecutable(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    // 64 bytes is the size of the DOS header, whose last four bytes at 0x3C hold
                    // the PE header offset, so a shorter file can't pass the checks below.
                    if (stream.Length < 64)
                    {
                        return false;
                    }

                    var header = new byte[2];
                    if (stream.Read(header, 0, 2) != 2 || header[0] != 0x4D || header[1] != 0x5A)
                    {
                        return false;
                    }

                    // 读取 DOS 头中的 PE 偏移，确认不是被截断的文件
                    stream.Position = 0x3C;
                    var offsetBytes = new byte[4];
                    if (stream.Read(offsetBytes, 0, 4) != 4)
                    {
                        return false;
                    }

                    // BitConverter uses machine byte order, little-endian on x86/x64 Windows,
                    // matching the header. Example: an offset of 0x80 needs a file of at least
                    // 0x84 bytes so the four signature bytes can be read.
                    var peOffset = BitConverter.ToInt32(offsetBytes, 0);
                    if (peOffset <= 0 || (peOffset + 4) > stream.Length)
                    {
                        return false;
                    }

                    stream.Position = peOffset;
                    var peSignature = new byte[4];
                    if (stream.Read(peSignature, 0, 4) != 4)
                    {
                        return false;
                    }

                    return peSignature[0] == (byte)'P' && peSignature[1] == (byte)'E'
                        && peSignature[2] == 0 && peSignature[3] == 0;
                }
            }
            catch (Exception ex)
            {
                UpdaterLogger.Error("校验可执行文件失败：" + path, ex);
                return false;
            }
        }

        /// <summary>
        /// status may be null when the caller wants no progress messages.
        /// </summary>
        private static void Report(Action<string> status, string message)
        {
            if (status != null)
            {
                status.Invoke(message);
            }
        }
    }
}
