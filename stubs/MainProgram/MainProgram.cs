// 替身：代替被升级的主程序（宿主程序本身不在本项目中）。
// 启动时把自身 FileVersion 与启动参数追加一行到 exe 旁的 started.log，运行约 10 秒后退出。
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace MainProgram
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var exePath = Assembly.GetEntryAssembly().Location;
            var version = FileVersionInfo.GetVersionInfo(exePath).FileVersion;
            File.AppendAllText(
                Path.Combine(Path.GetDirectoryName(exePath), "started.log"),
                version + " " + string.Join(" ", args) + Environment.NewLine);
            Thread.Sleep(10000);
        }
    }
}
