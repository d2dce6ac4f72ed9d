/*
 * Each call gets a new temp folder named with a GUID. Nothing deletes it afterwards.
 */
using System;
using System.IO;

namespace ZalteRen.Tests
{
    internal static class TestFolder
    {
        public static string Create()
        {
            var path = Path.Combine(Path.GetTempPath(), "zalteren-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
