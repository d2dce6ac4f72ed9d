/*
 * Tests UpdaterOptions. TryParse accepts option values given either as a separate argument or
 * joined with "=". When it fails, it returns a null result and an error that names the missing
 * required option. RebuildArguments joins the arguments back into a single command line.
 */
using Xunit;

namespace ZalteRen.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void BothFormsAreParsed()
        {
            UpdaterOptions options;
            string error;
            // The list mixes the "--name value" form and the "--name=value" form. The separate
            // "42" must be read as the integer process id.
            Assert.True(UpdaterOptions.TryParse(
                new[] { "--target", "/app/a.exe", "--package=/app/update/a.exe", "--pid", "42", "--key=sync", "--title", "更新", "--source-name=a.exe" },
                out options, out error));
            Assert.Equal("/app/a.exe", options.TargetPath);
            Assert.Equal("/app/update/a.exe", options.PackagePath);
            Assert.Equal(42, options.ProcessId);
            Assert.Equal("sync", options.InstanceKey);
            Assert.Equal("更新", options.Title);
            Assert.Equal("a.exe", options.SourceName);
        }

        [Fact]
        public void MissingTargetOrPackageFails()
        {
            UpdaterOptions options;
            string error;
            // "--package" 以 - 开头，不会被当成 --target 的取值
            Assert.False(UpdaterOptions.TryParse(new[] { "--target", "--package", "/app/update/a.exe" }, out options, out error));
            Assert.Null(options);
            Assert.Contains("--target", error);

            // With only --target given, parsing still fails and the error names --package, so both
            // options are required.
            Assert.False(UpdaterOptions.TryParse(new[] { "--target=/app/a.exe" }, out options, out error));
            Assert.Contains("--package", error);
        }

        [Fact]
        public void RebuildArgumentsQuotesArgumentWithSpace()
        {
            // Only the value that contains a space gets quotes. "--pid=7" passes through
            // unchanged, and the items are joined by single spaces.
            Assert.Equal(
                "--target \"/my app/a.exe\" --pid=7",
                UpdaterOptions.RebuildArguments(new[] { "--target", "/my app/a.exe", "--pid=7" }));
        }
    }
}
