/*
 * Checks SelfCleanup.Schedule on a copy of the updater assembly. The exe must be renamed at once
 * to exactly one *.delete file. A PowerShell process is then expected to delete that file shortly
 * afterwards.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace ZalteRen.Tests
{
    public class SelfCleanupTests
    {
        [Fact]
        public void ScheduleRenamesExeAndPowerShellDeletesIt()
        {
            var update = Directory.CreateDirectory(Path.Combine(TestFolder.Create(), "update")).FullName;
            var exe = Path.Combine(update, "ZalteRen.exe");
            File.Copy(typeof(SelfCleanup).Assembly.Location, exe);

            Assert.True(SelfCleanup.Schedule(exe));
            Assert.False(File.Exists(exe));
            Assert.Single(Directory.GetFiles(update, "*.delete"));

            // Checks every 200 ms for up to about 20 s. If the update folder itself is gone, that
            // also counts as deleted.
            for (var i = 0; i < 100 && Directory.Exists(update) && Directory.GetFiles(update, "*.delete").Length > 0; i++)
            {
                Thread.Sleep(200);
            }
            Assert.False(Directory.Exists(update) && Directory.GetFiles(update, "*.delete").Length > 0, "改名后的升级器没有被删除");
        }
    }
}
