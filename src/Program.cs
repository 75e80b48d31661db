using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Velvitra.Setup
{
    /// <summary>起動引数。</summary>
    sealed class Options
    {
        public bool Silent, Uninstall, Update, NoLaunch, NoRegister, NoDesktopIcon,
                    AllowUnsigned, Force, Launch;
        public string FallbackExe, OfferVersion;
        public string Dir;
        public string[] Sources;
    }

    sealed class Result
    {
        public bool Ok, Installed;
        public string Version, Message, ExePath;
    }

    sealed class Release
    {
        public string version, notes, published, signature;
        public ReleasePackage package;
    }
    sealed class ReleasePackage
    {
        public string url, sha256;
        public long size;
    }

    /// <summary>
    /// アセンブリのメタデータから実行時に読む設定値。
    /// </summary>
    static class Config
    {
        public static string ProductName { get { return Meta("ProductName"); } }
        public static string ProductId { get { return Meta("ProductId"); } }
        /// <summary>
        /// An empty AppExe is derived from ProductId, e.g. "Foo" gives "Foo.exe".
        /// </summary>
        public static string AppExe { get { string v = Meta("AppExe"); return v != "" ? v : ProductId + ".exe"; } }
        public static string LegacyUninstallKey { get { return Meta("LegacyUninstallKey"); } }

        /// <summary>既定の保存先 環境変数（「KEY=値」を | で区切ったもの）。</summary>
        public static Dictionary<string, string> AppEnv
        {
            // Metadata is parsed again on every access, so callers reading it repeatedly should
            // keep the result.
            get
            {
                var env = new Dictionary<string, string>();
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                foreach (var kv in Meta("AppEnv").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int k = kv.IndexOf('=');
                    // Entries without '=' or with an empty key are skipped. Only the first '='
                    // splits, so a value may itself contain '='. A repeated key overwrites the
                    // earlier one. {LOCALAPPDATA} is replaced before %VAR% expansion.
                    if (k > 0) env[kv.Substring(0, k).Trim()] = Environment.ExpandEnvironmentVariables(
                        kv.Substring(k + 1).Trim().Replace("{LOCALAPPDATA}", local));
                }
                return env;
            }
        }
        /// <summary>アプリが使うフォルダ（SARK_DB_PATH の置かれる所）。</summary>
        public static string DataDir
        {
            get
            {
                string db;
                // A missing or empty SARK_DB_PATH falls back to LocalApplicationData\ProductId.
                if (AppEnv.TryGetValue("SARK_DB_PATH", out db) && !string.IsNullOrEmpty(db))
                    return Path.GetDirectoryName(db);
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), ProductId);
            }
        }
        public static string SetupExe { get { return ProductId + "Setup.exe"; } }
        public static string TaskName { get { return ProductName + " Update"; } }
        public static string UninstallKey { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductId; } }
        public static string AppKey { get { return @"Software\" + ProductId; } }

        /// <summary>
        /// Returns an empty string when the key is absent, never null, so callers test with ""
        /// rather than null. If a key appears more than once, the first attribute wins.
        /// </summary>
        static string Meta(string key)
        {
            return Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
                .Cast<AssemblyMetadataAttribute>().Where(a => a.Key == key).Select(a => a.Value)
                .FirstOrDefault() ?? "";
        }

        /// <summary>マニフェストを探す先（; 区切り）。</summary>
        public static string[] DefaultSources
        {
            get
            {
                // Empty segments are dropped before trimming.
                return Meta("ManifestUrls").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).ToArray();
            }
        }

        /// <summary>マニフェストの公開鍵（空なら未設定）。</summary>
        public static string PublicKey { get { return Meta("UpdatePublicKey"); } }

        public static string DefaultDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "Programs", ProductId);
            }
        }
    }
}
