/*
 * Tests ProcessUtils.WaitForExit against a real native child process. WaitForExit returns true
 * when the process ends within the timeout. Past the timeout it returns false and ends the
 * process. It throws InvalidOperationException when the pid runs a different executable than the
 * expected path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ZalteRen.Tests
{
    /// <summary>Mono 下托管进程的 MainModule 是 mono-sgen，所以用放在目标路径上的本地程序（sleep 的副本）当主程序。</summary>
    public class ProcessUtilsTests
    {
        /// <summary>
        /// Copies sleep to targetPath, starts it, then checks TryGetProcessPath every 10 ms, up to
        /// 100 times (about one second), until the pid reports targetPath. The process is returned
        /// even if that never happens. targetPath must not exist yet, because File.Copy does not
        /// overwrite.
        /// </summary>
        private static Process StartSleep(string targetPath, int seconds)
        {
            File.Copy("/bin/sleep", targetPath);
            var process = Process.Start(new ProcessStartInfo(targetPath, seconds.ToString()) { UseShellExecute = false });
            // Mono 先 fork 再 exec：exec 之前子进程的路径仍是 mono-sgen
            string path;
            for (var i = 0; i < 100 && !(ProcessUtils.TryGetProcessPath(process.Id, out path) && path == targetPath); i++)
            {
                Thread.Sleep(10);
            }
            return process;
        }

        [Fact]
        public void WaitForExitReturnsTrueWhenProcessEndsByItself()
        {
            var target = Path.Combine(TestFolder.Create(), "main");
            using (var process = StartSleep(target, 1))
            {
                // A one-second sleep ends well within the 10000 ms timeout.
                Assert.True(ProcessUtils.WaitForExit(process.Id, target, 10000));
            }
        }

        [Fact]
        public void WaitForExitForceEndsProcessPastTimeout()
        {
            var target = Path.Combine(TestFolder.Create(), "main");
            using (var process = StartSleep(target, 30))
            {
                // After the 1000 ms timeout the result is false. The next WaitForExit(5000) shows
                // the 30-second sleep was actually ended rather than left running.
                Assert.False(ProcessUtils.WaitForExit(process.Id, target, 1000));
                Assert.True(process.WaitForExit(5000));
            }
        }

        [Fact]
        public void WaitForExitThrowsWhenPidBelongsToAnotherExecutable()
        {
            var folder = TestFolder.Create();
            using (var process = StartSleep(Path.Combine(folder, "other"), 30))
            {
                Assert.Throws<InvalidOperationException>(() => ProcessUtils.WaitForExit(process.Id, Path.Combine(folder, "main"), 10000));
                // The pid mismatch leaves the process running, so the test kills it here.
                process.Kill();
            }
        }
    }
}
