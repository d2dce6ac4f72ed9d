/*
 * Entry point of the updater: it parses the command line, points the logger at the target
 * program's folder, makes sure it runs elevated, and then hands the parsed options to UpdaterForm
 * on a WinForms message loop. Parsing happens before elevation so bad arguments show an error
 * without a UAC prompt. Logger setup comes before the elevation check so that the elevation
 * attempt itself is logged beside the target.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace ZalteRen
{
    /// <summary>
    /// 独立的更新执行器入口。
    ///
    /// 它的工作目录与主程序完全隔离（位于主程序目录下的 update 子目录），
    /// 由主程序下载好新版本后以独立进程拉起，即使主程序崩溃也不影响升级。
    ///
    /// 整体流程：
    /// 1. 解析启动参数：本次升级绑定的主程序进程 id / 待替换路径 / 新版本文件路径。
    /// 2. 等待绑定的主程序进程退出。
    /// 3. 备份原程序文件，再用新版本文件整文件替换。
    /// 4. 启动新版本程序，确认其能正常运行。
    /// 5. 启动失败则自动回滚到备份文件并再次启动原程序；启动成功则删除备份。
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            UpdaterOptions options;
            string error;
            if (!UpdaterOptions.TryParse(args, out options, out error))
            {
                MessageBox.Show(error, "升级参数错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            UpdaterLogger.Init(options.TargetPath);
            // When not elevated, a new elevated copy is launched with the same arguments and this
            // instance returns without showing any window; the copy repeats parsing and logger
            // setup.
            if (!EnsureRunAsAdministrator(args))
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdaterForm(options));
        }

        private static bool EnsureRunAsAdministrator(string[] args)
        {
            if (IsRunAsAdministrator())
            {
                UpdaterLogger.Info("已具有管理员权限");
                return true;
            }

            try
            {
                UpdaterLogger.Info("正在请求管理员权限...");
                // Verb "runas" needs UseShellExecute and brings up the UAC prompt; declining it
                // makes Process.Start throw, which lands in the catch below.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Arguments = UpdaterOptions.RebuildArguments(args),
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = Environment.CurrentDirectory,
                    WindowStyle = ProcessWindowStyle.Normal
                });
                return false;
            }
            catch (Exception ex)
            {
                UpdaterLogger.Error("管理员权限获取失败", ex);
                MessageBox.Show("未授予管理员权限，无法完成更新。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private static bool IsRunAsAdministrator()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    // Under UAC, an administrator's non-elevated token still reports false here,
                    // which is what sends such users through the runas restart.
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception ex)
            {
                UpdaterLogger.Error("检查管理员权限失败", ex);
                return false;
            }
        }
    }
}
