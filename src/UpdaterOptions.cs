/*
 * Turns the updater's command line into UpdaterOptions, accepting both "--name value" and
 * "--name=value" in any order. TryParse splits each argument into a name and a value and passes
 * them to Assign, which matches names case-insensitively and ignores unknown ones. Only target and
 * package are required. RebuildArguments goes the other way, joining the raw arguments back into
 * one string for the elevated restart in Program.
 */
using System;
using System.Text;

namespace ZalteRen
{
    /// <summary>
    /// 更新执行器的启动参数。
    ///
    /// 支持两种写法（任选其一）：
    ///   ZalteRen.exe --key default --target "D:\App\a.exe" --package "D:\App\update\x.exe" --pid 1234 [--title 系统更新]
    ///   ZalteRen.exe --key default --target=D:\App\a.exe --package=D:\App\update\x.exe [--pid=1234]
    ///
    /// 参数说明：
    ///   --key     ：升级通道的唯一标识，由宿主程序决定（例如 default / import / sync）。
    ///               新版本启动时仍是用这个 key 检查更新，更新器据此同样能正确处理，不需要改成具体渠道名称。
    ///               更新器与主程序的关系完全通过本次升级自动传入的 target / package / pid / title 等参数确定，和具体渠道业务无关。
    ///   --target  ：主程序当前正在使用的可执行文件全路径，升级就是替换它。
    ///   --package ：升级器自行下载好的新版本 exe 文件全路径（与 --target 同目录更安全）。
    ///   --pid     ：主程序的进程 id，用于等待其退出并确认进程是否已启动。
    ///   --title   ：升级窗口标题。
    /// </summary>
    public sealed class UpdaterOptions
    {
        public const string KeyName = "key";
        public const string TargetName = "target";
        public const string PackageName = "package";
        public const string ProcessIdName = "pid";
        public const string SourceNameName = "source-name";
        public const string TitleName = "title";
        private const string DefaultTitle = "系统更新";

        /// <summary>升级通道的唯一标识。更新器不解释其业务含义，只据此区分不同通道。</summary>
        public string InstanceKey { get; private set; }

        /// <summary>主程序当前正在使用的可执行文件全路径（待替换目标）。</summary>
        public string TargetPath { get; private set; }

        /// <summary>升级器下载到的新版本可执行文件全路径。</summary>
        public string PackagePath { get; private set; }

        /// <summary>主程序进程 id；未提供时为 0。</summary>
        public int ProcessId { get; private set; }

        /// <summary>主程序建议的新可执行文件名，仅用于生成稳定的升级暂存文件名。</summary>
        public string SourceName { get; private set; }

        /// <summary>升级窗口标题。</summary>
        public string Title { get; private set; }

        /// <summary>
        /// Private so instances come only from TryParse; key and title start with defaults that
        /// Assign replaces only with non-empty values.
        /// </summary>
        private UpdaterOptions()
        {
            InstanceKey = "default";
            Title = DefaultTitle;
        }

        public static bool TryParse(string[] args, out UpdaterOptions options, out string error)
        {
            var parsed = new UpdaterOptions();
            if (args != null)
            {
                for (var i = 0; i < args.Length; i++)
                {
                    var argument = args[i];
                    if (string.IsNullOrEmpty(argument))
                    {
                        continue;
                    }

                    string name;
                    string value;
                    var equalsIndex = argument.IndexOf('=');
                    // An '=' at index 0 does not count, so "=x" is taken whole as a name.
                    // "--target=D:\a=b.exe" splits at the first '=' and keeps D:\a=b.exe as the
                    // value.
                    if (equalsIndex > 0)
                    {
                        name = argument.Substring(0, equalsIndex);
                        value = argument.Substring(equalsIndex + 1);
                    }
                    else
                    {
                        name = argument;
                        // In the two-argument form a value can't begin with '-'; such values need
                        // the '=' form. Example: "--pid 1234" takes "1234" and skips it, while
                        // "--title --pid" leaves the title at its default and reads "--pid" next.
                        value = (i + 1) < args.Length ? args[i + 1] : null;
                        // 下一个参数以 - 开头 => 认为它是下一个开关，而不是本开关的取值
                        if (!string.IsNullOrEmpty(value) && value.StartsWith("-", StringComparison.Ordinal))
                        {
                            value = null;
                        }
                        else
                        {
                            i++; // 取值已消费
                        }
                    }

                    // A later repeat of a name overwrites the earlier value; for target, package
                    // and source-name even a blank value does, clearing it.
                    parsed.Assign(TrimDashes(name), value);
                }
            }

            // target is checked before package, so with both absent only the target error is
            // reported.
            if (string.IsNullOrEmpty(parsed.TargetPath))
            {
                options = null;
                error = "缺少 --target 参数（待替换的主程序全路径）";
                return false;
            }

            if (string.IsNullOrEmpty(parsed.PackagePath))
            {
                options = null;
                error = "缺少 --package 参数（已下载好的新版主程序全路径）";
                return false;
            }

            options = parsed;
            error = null;
            return true;
        }

        private void Assign(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            if (string.Equals(name, KeyName, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(value))
                {
                    InstanceKey = value.Trim();
                }
            }
            else if (string.Equals(name, TargetName, StringComparison.OrdinalIgnoreCase))
            {
                TargetPath = Clean(value);
            }
            else if (string.Equals(name, PackageName, StringComparison.OrdinalIgnoreCase))
            {
                PackagePath = Clean(value);
            }
            else if (string.Equals(name, ProcessIdName, StringComparison.OrdinalIgnoreCase))
            {
                int pid;
                // A pid that is not a positive integer is ignored and ProcessId stays 0, which
                // WaitForExit treats as nothing to wait for.
                if (int.TryParse(value, out pid) && pid > 0)
                {
                    ProcessId = pid;
                }
            }
            else if (string.Equals(name, SourceNameName, StringComparison.OrdinalIgnoreCase))
            {
                SourceName = Clean(value);
            }
            else if (string.Equals(name, TitleName, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(value))
                {
                    Title = value.Trim();
                }
            }
        }

        /// <summary>把原始参数重新拼成命令行字符串（申请管理员权限时以相同参数重启自己用）。</summary>
        public static string RebuildArguments(string[] args)
        {
            // Empty arguments are dropped and only arguments containing a space are quoted. For
            // example, --target=D:\My App\a.exe is wrapped in double quotes and parses back as the
            // same single argument.
            if (args == null || args.Length == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (var argument in args)
            {
                if (string.IsNullOrEmpty(argument))
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append(' ');
                }

                if (argument.IndexOf(' ') >= 0)
                {
                    builder.Append('"').Append(argument).Append('"');
                }
                else
                {
                    builder.Append(argument);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Leading '-' and '/' are stripped, so --target, -target, /target and target all name the
        /// same option.
        /// </summary>
        private static string TrimDashes(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            return name.TrimStart('-', '/');
        }

        /// <summary>
        /// Blank values become null, so the IsNullOrEmpty checks in TryParse treat a
        /// whitespace-only --target as missing.
        /// </summary>
        private static string Clean(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            var trimmed = value.Trim();
            return trimmed.Length == 0 ? null : trimmed;
        }
    }
}
