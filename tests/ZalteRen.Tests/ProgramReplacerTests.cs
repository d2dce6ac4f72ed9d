/*
 * Tests ProgramReplacer. Validate reports each kind of bad input, and IsPackageNewer treats
 * unreadable versions as newer. The rollback test shows that after Replace and a failed
 * TryStartAndVerify, TryRollback restores the original file and removes both side files.
 */
using System.IO;
using Xunit;

namespace ZalteRen.Tests
{
    public class ProgramReplacerTests
    {
        /// <summary>只有 "MZ" 头与 PE 签名的文件：能通过校验，但不是能启动的程序。</summary>
        private static byte[] BarePortableExecutable()
        {
            var bytes = new byte[128];
            bytes[0] = (byte)'M';
            bytes[1] = (byte)'Z';
            // Offset 0x3C holds the position of the PE header, here 0x40, and the "PE" signature
            // is written there. All other bytes stay zero.
            bytes[0x3C] = 0x40;
            bytes[0x40] = (byte)'P';
            bytes[0x41] = (byte)'E';
            return bytes;
        }

        [Fact]
        public void ValidateReportsEachInvalidPackage()
        {
            var folder = TestFolder.Create();
            var target = Path.Combine(folder, "a.exe");
            var package = Path.Combine(folder, "new.exe");
            string error;

            // Each step repairs the previous failure so the next check is reached. This shows the
            // order of the checks: target exists, package exists, package is non-empty, package is
            // a PE file.
            ProgramReplacer.Validate(target, package, out error);
            Assert.Contains("待替换的主程序不存在", error);

            File.WriteAllText(target, "old");
            ProgramReplacer.Validate(target, package, out error);
            Assert.Contains("新版本文件不存在", error);

            File.WriteAllBytes(package, new byte[0]);
            ProgramReplacer.Validate(target, package, out error);
            Assert.Contains("长度为 0", error);

            // 200 bytes of text pass the length check but have no MZ/PE markers.
            File.WriteAllText(package, new string('x', 200));
            ProgramReplacer.Validate(target, package, out error);
            Assert.Contains("不是有效的 Windows 可执行文件", error);

            File.WriteAllBytes(package, BarePortableExecutable());
            ProgramReplacer.Validate(target, package, out error);
            // A package that passes every check leaves error null.
            Assert.Null(error);
        }

        [Fact]
        public void VersionsThatCannotBeComparedCountAsNewer()
        {
            var folder = TestFolder.Create();
            var target = Path.Combine(folder, "a.exe");
            File.WriteAllText(target, "old");
            bool comparable;
            // The file is compared with itself, but plain text has no file version. comparable is
            // therefore false, and the package still counts as newer.
            Assert.True(ProgramReplacer.IsPackageNewer(target, target, out comparable));
            Assert.False(comparable);
        }

        [Fact]
        public void NewVersionThatCannotStartIsRolledBack()
        {
            var folder = TestFolder.Create();
            var target = Path.Combine(folder, "a.exe");
            var package = Path.Combine(folder, "new.exe");
            File.WriteAllText(target, "original");
            File.WriteAllBytes(package, BarePortableExecutable());

            // The bare PE file is swapped in but cannot run, so TryStartAndVerify reports failure
            // within its 2500 ms window.
            ProgramReplacer.Replace(target, package, null);
            Assert.False(ProcessUtils.TryStartAndVerify(target, 2500, ProcessUtils.PostUpdateCleanupArgument));
            Assert.True(ProgramReplacer.TryRollback(target));

            // After rollback the original content is back, and neither the BackupSuffix file nor
            // the IncomingSuffix file remains.
            Assert.Equal("original", File.ReadAllText(target));
            Assert.False(File.Exists(target + ProgramReplacer.BackupSuffix));
            Assert.False(File.Exists(target + ProgramReplacer.IncomingSuffix));
        }
    }
}
