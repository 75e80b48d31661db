using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Velvitra.Setup.Tests
{
    /// <summary>Releases made at run time in a temp folder, laid out as the setup reads them.</summary>
    static class Releases
    {
        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "velvitra-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes velvitra-VERSION.zip (holding the app exe unless other entries are named) and a
        /// release.json whose package url is relative to it; returns the list's path. A size or
        /// sha256 given here replaces the true one.
        /// </summary>
        public static string Make(string folder, string version, long? size = null, string sha256 = null, params string[] entries)
        {
            Directory.CreateDirectory(folder);
            string zip = Path.Combine(folder, "velvitra-" + version + ".zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (string entry in entries.Length > 0 ? entries : new[] { Config.AppExe })
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write("app " + version);
            byte[] data = File.ReadAllBytes(zip);
            string hash;
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            string list = Path.Combine(folder, "release.json");
            File.WriteAllText(list, "{\"version\":\"" + version + "\",\"package\":{\"url\":\"velvitra-" + version + ".zip\",\"sha256\":\""
                + (sha256 ?? hash) + "\",\"size\":" + (size ?? data.Length) + "}}");
            return list;
        }
    }
}
