/*
 * Shows a small fixed window that carries out one program update and reports its progress. When
 * the form is first shown, it validates the new file against the target and compares their
 * versions. It then waits for the main process to exit, replaces the file, launches the new build
 * and checks that it keeps running. Long steps run on worker threads through Task.Run, while
 * UpdateStatus moves status text and progress values back onto the UI thread. On any failure it
 * tries to roll back, restarts the target and shows an error that points to the monthly log file.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalteRen
{
    public sealed class UpdaterForm : Form
    {
        /// <summary>
        /// Time limit handed to WaitForExit. A false result is only logged, and replacement goes
        /// ahead anyway.
        /// </summary>
        private const int WaitMainProcessTimeoutMilliseconds = 60000;
        /// <summary>
        /// Window given to TryStartAndVerify. A false result is treated as the new version failing
        /// to start, which triggers rollback.
        /// </summary>
        private const int StartVerifyMilliseconds = 2500;
        private readonly UpdaterOptions options;
        private readonly Label captionLabel;
        private readonly Label statusLabel;
        private readonly ProgressBar progressBar;
        /// <summary>
        /// Makes sure OnShown starts the update at most once per form instance.
        /// </summary>
        private bool started;

        public UpdaterForm(UpdaterOptions options)
        {
            this.options = options;
            this.BackColor = Color.White;
            ClientSize = new Size(560, 220);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            this.Text = string.IsNullOrEmpty(options.Title) ? "系统更新" : options.Title;

            captionLabel = new Label
            {
                AutoSize = true,
                Font = new Font("微软雅黑", 18F, FontStyle.Regular, GraphicsUnit.Point, (byte)134),
                Location = new Point(28, 32),
                Text = System.IO.Path.GetFileNameWithoutExtension(options.TargetPath)
            };

            statusLabel = new Label
            {
                AutoSize = false,
                Font = new Font("微软雅黑", 10F, FontStyle.Regular, GraphicsUnit.Point, (byte)134),
                Location = new Point(34, 112),
                Size = new Size(492, 32),
                Text = "正在准备更新..."
            };

            progressBar = new ProgressBar
            {
                Location = new Point(34, 154),
                Size = new Size(492, 18),
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = 100
            };

            Controls.Add(captionLabel);
            Controls.Add(statusLabel);
            Controls.Add(progressBar);
        }

        /// <summary>
        /// This is an async void override, so RunUpdateAsync handles its own failures in its catch
        /// block.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (started)
            {
                return;
            }
            started = true;
            await RunUpdateAsync();
        }

        private async Task RunUpdateAsync()
        {
            try
            {
                UpdateStatus("正在准备更新...", 10);
                UpdaterLogger.Info(string.Format(
                    "升级开始：实例={0}，目标={1}，新文件={2}，主进程={3}，源文件名={4}",
                    options.InstanceKey, options.TargetPath, options.PackagePath, options.ProcessId, options.SourceName));

                string failureReason;
                // Validate reports problems through an out string, not a return value. Any
                // non-empty reason becomes an exception, which takes the rollback-and-restart path
                // below.
                ProgramReplacer.Validate(options.TargetPath, options.PackagePath, out failureReason);
                if (!string.IsNullOrEmpty(failureReason))
                {
                    throw new InvalidOperationException(failureReason);
                }

                bool comparable;
                // When the package is not newer, the file is not replaced. The target is
                // relaunched with the cleanup argument, and the updater executable's removal is
                // scheduled only if that launch succeeded.
                if (!ProgramReplacer.IsPackageNewer(options.TargetPath, options.PackagePath, out comparable))
                {
                    UpdaterLogger.Info("新版本不高于当前版本，跳过替换");
                    UpdateStatus("当前版本已不低于待升级版本，无需替换", 100);
                    if (RestartTarget(ProcessUtils.PostUpdateCleanupArgument))
                    {
                        SelfCleanup.Schedule(Application.ExecutablePath);
                    }
                    await CloseAfterDelayAsync();
                    return;
                }

                // Reaching this point with comparable false means IsPackageNewer returned true
                // even though the versions could not be compared.
                if (!comparable)
                {
                    UpdaterLogger.Info("两侧版本号无法比较，按「需要替换」继续");
                }

                UpdateStatus("正在等待主程序退出...", 30);
                var exited = await Task.Run(() => ProcessUtils.WaitForExit(options.ProcessId, options.TargetPath, WaitMainProcessTimeoutMilliseconds));
                if (!exited)
                {
                    UpdaterLogger.Info("主程序未在超时时间内主动退出，已强制结束");
                }

                UpdateStatus("正在替换程序文件...", 55);
                // The message callback runs on the worker thread, which is safe because
                // UpdateStatus marshals to the UI thread. Every message is pinned at 65 percent.
                await Task.Run(() => ProgramReplacer.Replace(options.TargetPath, options.PackagePath, message =>
                {
                    UpdateStatus(message, 65);
                }));

                UpdateStatus("正在启动新版本程序...", 85);
                // If verification fails, the result of TryRollback chooses the message. The thrown
                // exception then reaches the catch block, which calls TryRollback again and
                // restarts the target.
                var startOk = await Task.Run(() => ProcessUtils.TryStartAndVerify(
                    options.TargetPath, StartVerifyMilliseconds, ProcessUtils.PostUpdateCleanupArgument));
                if (!startOk)
                {
                    UpdaterLogger.Error("新版本启动后立即退出，开始回滚", null);
                    UpdateStatus("新版本启动失败，正在回滚...", 90);
                    throw new InvalidOperationException(
                        ProgramReplacer.TryRollback(options.TargetPath)
                            ? "新版本启动失败，已回滚到原版本并重新启动原程序。"
                            : "新版本启动失败，且回滚未成功，请手动检查程序目录。");
                }

                // Only on a verified start are the backup deleted and the updater's own cleanup
                // scheduled.
                ProgramReplacer.TryDeleteBackup(options.TargetPath);
                SelfCleanup.Schedule(Application.ExecutablePath);
                UpdateStatus("升级完成", 100);
                UpdaterLogger.Info("升级完成，新版本已启动");
                await CloseAfterDelayAsync();
            }
            catch (Exception ex)
            {
                UpdaterLogger.Error("升级失败", ex);
                UpdateStatus("升级失败：" + ex.Message, 100);
                // Rollback and restart have their own try, so an error in them is logged and the
                // message box still appears. Here the target restarts without the cleanup
                // argument.
                try
                {
                    if (ProgramReplacer.TryRollback(options.TargetPath))
                    {
                        UpdaterLogger.Info("失败兜底：已回滚到备份文件");
                    }
                    RestartTarget();
                }
                catch (Exception cleanupEx)
                {
                    UpdaterLogger.Error("失败兜底处理也出错", cleanupEx);
                }
                MessageBox.Show(
                    ex.Message + Environment.NewLine +
                    "请联系管理员，或查看程序目录下 log\\" + System.IO.Path.GetFileNameWithoutExtension(options.TargetPath) + "\\update\\EmbeddedUpdater_" + DateTime.Now.ToString("yyyyMM", System.Globalization.CultureInfo.InvariantCulture) + ".log。",
                    "升级失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Returns false and logs when the launch fails. A null argument means a plain start with
        /// no arguments.
        /// </summary>
        private bool RestartTarget(string arguments = null)
        {
            if (!ProcessUtils.TryStart(options.TargetPath, arguments))
            {
                UpdaterLogger.Error("重新启动主程序失败：" + options.TargetPath, null);
                return false;
            }
            return true;
        }

        private async Task CloseAfterDelayAsync()
        {
            // Keeps the final status visible for two seconds. The IsDisposed check covers a form
            // that was closed during the wait.
            await Task.Delay(2000);
            if (!IsDisposed)
            {
                Close();
            }
        }

        private void UpdateStatus(string text, int progressValue)
        {
            // Checked before InvokeRequired so that a late worker update does not try to invoke on
            // a disposed form.
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                // BeginInvoke posts the call without waiting, so worker threads are not blocked by
                // the UI.
                BeginInvoke(new Action<string, int>(UpdateStatus), text, progressValue);
                return;
            }
            statusLabel.Text = text;
            // Clamps the value into the bar's 0 to 100 range, so 150 becomes 100 and -5 becomes 0.
            progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, progressValue));
        }
    }
}
