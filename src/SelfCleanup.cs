/*
 * Arranges for the updater's own executable and its now-empty folders to be removed after the
 * updater exits. Schedule first renames the running exe to a unique .delete name, which Windows
 * allows even though it blocks deleting the file. It then builds a PowerShell script with
 * BuildScript and launches it hidden as a separate process. The script waits, retries deleting the
 * renamed file, then tries to remove the update folder and up to two parent folders. Any failure
 * returns false and leaves cleanup to the main program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ZalteRen
{
    /// <summary>
    /// 升级器退出后的资源清理协助工具。
    ///
    /// Windows 不允许当前正在运行的 EXE 删除自己，
    /// 因此先把 update 目录下的自身文件原子改名，再安排一个外部 Windows PowerShell 后台进程
    /// 在更新器完全退出后物理删除。主程序启动时也会执行兜底清理。
    /// </summary>
    internal static class SelfCleanup
    {
        /// <summary>
        /// Seconds the script waits before its first delete, giving the updater time to exit; the
        /// two retry counts are numbers of one-second attempts.
        /// </summary>
        private const int InitialDelaySeconds = 4;
        private const int DeleteRetrySeconds = 60;
        private const int DirectoryRetrySeconds = 30;

        public static bool Schedule(string executablePath)
        {
            try
            {
                if (string.IsNullOrEmpty(executablePath) || !File.Exists(executablePath))
                {
                    return false;
                }

                var updateDirectory = Path.GetDirectoryName(executablePath);
                if (string.IsNullOrEmpty(updateDirectory))
                {
                    return false;
                }

                var parentDirectory = Path.GetDirectoryName(updateDirectory);
                var grandparentDirectory = string.IsNullOrEmpty(parentDirectory) ? null : Path.GetDirectoryName(parentDirectory);
                string renamedPath;
                try
                {
                    // Eight hex digits from a new Guid make the name unique, so a .delete file
                    // left by an earlier run does not block this rename.
                    renamedPath = executablePath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".delete";
                    File.Move(executablePath, renamedPath);
                }
                catch (Exception exception)
                {
                    UpdaterLogger.Error("升级器自删改名失败，改由主程序参数清理兜底：" + executablePath, exception);
                    return false;
                }

                var script = BuildScript(renamedPath, updateDirectory, parentDirectory, grandparentDirectory);
                // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces; this avoids quoting the script on the command line.
                var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                var powershellPath = ResolvePowerShellPath();

                // UseShellExecute false with CreateNoWindow runs PowerShell without a console, and
                // nothing waits for it, so the script keeps running after the updater ends.
                Process.Start(new ProcessStartInfo
                {
                    FileName = powershellPath,
                    Arguments = "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + encoded,
                    WorkingDirectory = Path.GetTempPath(),
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                UpdaterLogger.Info("已安排升级器自删：" + renamedPath);
                return true;
            }
            catch (Exception exception)
            {
                UpdaterLogger.Error("安排升级器自删失败（主程序启动后会兜底清理）", exception);
                return false;
            }
        }

        private static string BuildScript(string deleteTarget, string updateDirectory, string parentDirectory, string grandparentDirectory)
        {
            var builder = new StringBuilder();
            builder.Append("$target = ").Append(ToPowerShellLiteral(deleteTarget)).AppendLine(";");
            // Folders are listed innermost first and each is deleted non-recursively, so a parent
            // can only go once its child folders are gone; a folder still holding files is left in
            // place after its retries.
            builder.Append("$directories = @(").Append(ToPowerShellLiteral(updateDirectory));
            if (!string.IsNullOrEmpty(parentDirectory))
            {
                builder.Append(", ").Append(ToPowerShellLiteral(parentDirectory));
            }

            if (!string.IsNullOrEmpty(grandparentDirectory))
            {
                builder.Append(", ").Append(ToPowerShellLiteral(grandparentDirectory));
            }

            builder.AppendLine(");");
            builder.Append("Start-Sleep -Seconds ").Append(InitialDelaySeconds).AppendLine(";");
            builder.Append("for ($i = 0; $i -lt ").Append(DeleteRetrySeconds).AppendLine("; $i++) {");
            // Test-Path before and after each attempt ends the loop as soon as the file is gone,
            // whether this attempt or something else removed it.
            builder.AppendLine("    if (-not (Test-Path -LiteralPath $target)) { break }");
            builder.AppendLine("    try { Remove-Item -LiteralPath $target -Force -ErrorAction Stop } catch { }");
            builder.AppendLine("    if (-not (Test-Path -LiteralPath $target)) { break }");
            builder.AppendLine("    Start-Sleep -Seconds 1");
            builder.AppendLine("}");
            builder.AppendLine("foreach ($dir in $directories) {");
            builder.Append("    for ($i = 0; $i -lt ").Append(DirectoryRetrySeconds).AppendLine("; $i++) {");
            builder.AppendLine("        if (-not (Test-Path -LiteralPath $dir)) { break }");
            // Directory.Delete with false throws on a non-empty folder, so the loop sleeps and
            // retries for up to DirectoryRetrySeconds before moving on to the next folder.
            builder.AppendLine("        try { [System.IO.Directory]::Delete($dir, $false); break } catch { Start-Sleep -Seconds 1 }");
            builder.AppendLine("    }");
            builder.AppendLine("}");
            return builder.ToString();
        }

        private static string ToPowerShellLiteral(string value)
        {
            // Single-quoted PowerShell strings expand nothing, and an embedded quote is written as
            // two, so C:\It's becomes 'C:\It''s'; null becomes ''.
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        private static string ResolvePowerShellPath()
        {
            // The full path under the System folder is preferred so that another powershell.exe
            // earlier on PATH is not picked up; otherwise the PATH lookup decides.
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            if (!string.IsNullOrEmpty(system))
            {
                var windowsPowerShellPath = Path.Combine(system, "WindowsPowerShell\\v1.0\\powershell.exe");
                if (File.Exists(windowsPowerShellPath))
                {
                    return windowsPowerShellPath;
                }
            }

            return "powershell.exe";
        }
    }
}
