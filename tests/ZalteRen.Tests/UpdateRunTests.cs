using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace ZalteRen.Tests
{
    /// <summary>像主程序那样：备好 App/ 与 App/update/，以独立进程运行复制过去的 ZalteRen.exe，等它自行结束。</summary>
    public class UpdateRunTests
    {
        /// <summary>
        /// The build output folder must hold ZalteRen.exe and
        /// MainProgram/&lt;version&gt;/MainProgram.exe.
        /// </summary>
        private static readonly string BuildDirectory = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Returns the app folder. targetVersion is copied to App/MainProgram.exe and
        /// packageVersion to App/update/MainProgram.exe.
        /// </summary>
        private static string LayOut(string targetVersion, string packageVersion)
        {
            var app = TestFolder.Create();
            var update = Directory.CreateDirectory(Path.Combine(app, "update")).FullName;
            File.Copy(Path.Combine(BuildDirectory, "MainProgram", targetVersion, "MainProgram.exe"), Path.Combine(app, "MainProgram.exe"));
            File.Copy(Path.Combine(BuildDirectory, "MainProgram", packageVersion, "MainProgram.exe"), Path.Combine(update, "MainProgram.exe"));
            File.Copy(Path.Combine(BuildDirectory, "ZalteRen.exe"), Path.Combine(update, "ZalteRen.exe"));
            return app;
        }

        private static void RunUpdater(string app)
        {
            // Runs the copy inside App/update, not the one in the build folder. --target uses the
            // space form and --package the equals form. Every path is quoted in case the temp path
            // contains spaces.
            var start = new ProcessStartInfo(
                "mono",
                string.Format("\"{0}\" --target \"{1}\" --package=\"{2}\"",
                    Path.Combine(app, "update", "ZalteRen.exe"),
                    Path.Combine(app, "MainProgram.exe"),
                    Path.Combine(app, "update", "MainProgram.exe")))
            {
                UseShellExecute = false,
                // 升级器拉起的子进程会继承输出管道，不让它们占住测试进程的输出
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Only the updater is awaited, for up to 60 s. A main program it restarted may
                // still be running and writing its log afterwards.
                Assert.True(process.WaitForExit(60000), "升级器没有自行结束");
            }
        }

        /// <summary>
        /// Checks up to 50 times at 200 ms intervals (about 10 s) until the file contains expected.
        /// It then returns the text, or an empty string if the file never appeared.
        /// </summary>
        private static string ReadEventually(string path, string expected)
        {
            for (var i = 0; i < 50 && !(File.Exists(path) && File.ReadAllText(path).Contains(expected)); i++)
            {
                Thread.Sleep(200);
            }
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        /// <summary>
        /// One log file per calendar month. The suffix is the month written as yyyyMM in invariant
        /// culture.
        /// </summary>
        private static string LogPath(string app, DateTime month)
        {
            return Path.Combine(app, "log", "MainProgram", "update",
                "EmbeddedUpdater_" + month.ToString("yyyyMM", CultureInfo.InvariantCulture) + ".log");
        }

        [Fact]
        public void UpdateReplacesAndStartsNewVersion()
        {
            var app = LayOut("1.0.0.0", "2.0.0.0");
            var target = Path.Combine(app, "MainProgram.exe");
            RunUpdater(app);

            // The target now carries the package's version, and no .backup or .incoming file is
            // left behind.
            Assert.Equal("2.0.0.0", FileVersionInfo.GetVersionInfo(target).FileVersion);
            Assert.False(File.Exists(target + ".backup"));
            Assert.False(File.Exists(target + ".incoming"));
            Assert.Contains("2.0.0.0 --post-update-cleanup", File.ReadAllText(Path.Combine(app, "started.log")));
            // The path is taken from the current month, so the run and this read must fall in the
            // same month.
            var log = File.ReadAllText(LogPath(app, DateTime.Now));
            Assert.Contains("已具有管理员权限", log);
            Assert.Contains("升级完成", log);
        }

        [Fact]
        public void PackageNotNewerIsSkippedAndTargetRestarted()
        {
            var app = LayOut("2.0.0.0", "1.0.0.0");
            RunUpdater(app);

            Assert.Equal("2.0.0.0", FileVersionInfo.GetVersionInfo(Path.Combine(app, "MainProgram.exe")).FileVersion);
            // The restart may land after the updater exits, so the log is read by polling.
            Assert.Contains("2.0.0.0 --post-update-cleanup", ReadEventually(Path.Combine(app, "started.log"), "2.0.0.0"));
        }

        [Fact]
        public void LogIsMonthlyUtf8WithoutBomAndExpiredMonthsAreDeleted()
        {
            var app = LayOut("2.0.0.0", "1.0.0.0");
            // Months are counted from the first day of the current month. The log six months back
            // must be deleted and the one five months back kept, so retention cuts between those
            // two ages.
            var thisMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            var expired = LogPath(app, thisMonth.AddMonths(-6));
            var kept = LogPath(app, thisMonth.AddMonths(-5));
            Directory.CreateDirectory(Path.GetDirectoryName(expired));
            File.WriteAllText(expired, "old");
            File.WriteAllText(kept, "old");
            RunUpdater(app);

            var bytes = File.ReadAllBytes(LogPath(app, DateTime.Now));
            // A first byte other than 0xEF means no UTF-8 byte order mark was written.
            Assert.NotEqual(0xEF, bytes[0]);
            Assert.Contains("新版本不高于当前版本", Encoding.UTF8.GetString(bytes));
            Assert.False(File.Exists(expired));
            Assert.True(File.Exists(kept));
        }
    }
}
