/*
 * Parses command-line switches into Options, settles the install folder, then chooses one of four
 * paths: uninstall, update, shortcut launch, or install. The folder comes from --dir if given,
 * else from the InstallDir value under the per-user app key, else from Config.DefaultDir. Each
 * path either runs quietly with a progress callback that ignores its calls, or runs through
 * SetupForm.Run. Most paths end in Finish, which shows the message and returns 0 on success and 1
 * on failure. Config reads names, keys and paths from AssemblyMetadataAttribute values on the
 * running assembly, and a missing key reads as an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Velvitra.Setup
{
    /// <summary>起動：引数を読み、インストール・更新・ショートカット起動・アンインストールのどれかを行う。</summary>
    static class Program
    {
        /// <summary>
        /// WinForms dialogs and message boxes need a single-threaded COM apartment on the main
        /// thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Switches may come in any order, and a repeated flag just sets the same field again.
            // Every --source value is kept, in the order given.
            Options o = new Options();
            var sources = new List<string>();
            string unknown = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--silent": o.Silent = true; break;
                    case "--uninstall": o.Uninstall = true; break;
                    case "--update": o.Update = true; break;
                    case "--launch": o.Launch = true; break;
                    case "--no-launch": o.NoLaunch = true; break;
                    case "--no-register": o.NoRegister = true; break;
                    case "--no-desktop-icon": o.NoDesktopIcon = true; break;
                    case "--allow-unsigned": o.AllowUnsigned = true; break;
                    case "--force": o.Force = true; break;
                    // The when guard sends a trailing --dir or --source with no value to default,
                    // where it counts as unknown. Otherwise the index moves past the value so it
                    // is not read as a switch, and a repeated --dir keeps the last value.
                    case "--dir" when i + 1 < args.Length: o.Dir = args[++i]; break;
                    case "--source" when i + 1 < args.Length: sources.Add(args[++i]); break;
                    // The first argument that is not known (or a --dir or --source with no value) is named.
                    default: unknown = unknown ?? args[i]; break;
                }
            }
            o.Sources = sources.ToArray();
            // An unknown argument ends the run with exit code 1 before any registry read or
            // install work.
            if (unknown != null) return Finish(o, false, "Unknown argument: " + unknown);
            // Visual styles must be turned on before the first window is created, and are only
            // needed when windows will be shown.
            if (!o.Silent) Application.EnableVisualStyles();

            // The kept copy is started with no --dir, so the folder chosen at install is read back
            // from what Register recorded.
            if (string.IsNullOrEmpty(o.Dir))
                using (RegistryKey app = Registry.CurrentUser.OpenSubKey(Config.AppKey))
                    o.Dir = app == null ? null : app.GetValue("InstallDir") as string;
            // An InstallDir value that exists but is empty also falls back here.
            if (string.IsNullOrEmpty(o.Dir)) o.Dir = Config.DefaultDir;

            // --uninstall is checked before --update, and --update before --launch. A run with
            // none of these installs.
            if (o.Uninstall)
            {
                // SetupForm.Run gets false here and true in Install. Both paths call the same
                // Installer method.
                Result removed = o.Silent ? Installer.Uninstall(o, (step, done) => { }) : SetupForm.Run(false, (report, ct) => Installer.Uninstall(o, report));
                return Finish(o, removed.Ok, removed.Message);
            }
            if (o.Update)
            {
                // The daily task only updates; it never installs into an empty folder.
                if (Installer.InstalledVersion(o.Dir) == null) return Finish(o, true, Config.ProductName + " is not installed in " + o.Dir + ".");
                // Reached only when InstalledVersion finds a version in the folder.
                Result updated = Install(o);
                return Finish(o, updated.Ok, updated.Message);
            }
            if (o.Launch)
            {
                // If the app is already running, the installed exe is started again and no newer
                // release is looked for.
                if (Installer.AppRunning(o.Dir)) { Installer.Launch(Installer.InstalledExe(o.Dir)); return 0; }
                // Asks for a newer release, passing the Options, the folder and 5000.
                Release newer = Installer.NewerRelease(o, o.Dir, 5000);
                string installed = Installer.InstalledExe(o.Dir);
                if (installed != null)
                {
                    // If nothing newer is found, the existing copy starts at once.
                    if (newer == null) { Installer.Launch(installed); return 0; }
                    // These two fields outlive the prompt. FallbackExe is used at the end of Main
                    // if the install fails.
                    o.OfferVersion = newer.version;
                    o.FallbackExe = installed;
                    // With --silent no prompt is shown and the existing copy starts. A silent
                    // shortcut start therefore never updates. Only a Yes answer goes on to
                    // install.
                    if (o.Silent || MessageBox.Show(Config.ProductName + " " + o.OfferVersion + " is available. Install it now?", Config.ProductName + " Setup",
                                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    { Installer.Launch(o.FallbackExe); return 0; }
                }
                // With nothing installed, the shortcut start goes on as an install.
            }

            // Reached by a plain run, by --launch with nothing installed, or by an accepted update
            // offer.
            Result result = Install(o);
            // A successful interactive install starts the app and returns 0 without showing the
            // result message. A silent run always prints its message.
            if (result.Ok && !o.NoLaunch && !o.Silent) { Installer.Launch(result.ExePath); return 0; }
            int code = Finish(o, result.Ok, result.Message);
            // A failed or cancelled update from a shortcut still opens the version that is there.
            if (!result.Ok && o.FallbackExe != null) Installer.Launch(o.FallbackExe);
            return code;
        }

        static Result Install(Options o)
        {
            // A silent install cannot be cancelled because it is given CancellationToken.None.
            return o.Silent ? Installer.Install(o, (step, done) => { }, CancellationToken.None) : SetupForm.Run(true, (report, ct) => Installer.Install(o, report, ct));
        }

        /// <summary>Shows the message (on the console with --silent) and gives the exit code.</summary>
        static int Finish(Options o, bool ok, string message)
        {
            if (o.Silent) Console.WriteLine(message);
            else MessageBox.Show(message, Config.ProductName + " Setup", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            // Main uses this value as the process exit code.
            return ok ? 0 : 1;
        }
    }

    /// <summary>起動引数。</summary>
    sealed class Options
    {
        /// <summary>
        /// Each flag defaults to false and is only ever set to true by its switch.
        /// </summary>
        public bool Silent, Uninstall, Update, NoLaunch, NoRegister, NoDesktopIcon,
                    AllowUnsigned, Force, Launch;
        public string FallbackExe, OfferVersion;
        public string Dir;
        public string[] Sources;
    }

    /// <summary>
    /// Ok decides the exit code and whether ExePath is launched.
    /// </summary>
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
        /// An empty AppExe falls back to the id. For example, ProductId Foo gives Foo.exe.
        /// </summary>
        public static string AppExe { get { string v = Meta("AppExe"); return v != "" ? v : ProductId + ".exe"; } }
        public static string LegacyUninstallKey { get { return Meta("LegacyUninstallKey"); } }

        /// <summary>既定の保存先 環境変数（「KEY=値」を | で区切ったもの）。</summary>
        public static Dictionary<string, string> AppEnv
        {
            get
            {
                var env = new Dictionary<string, string>();
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Each read builds a new dictionary from the metadata. For example,
                // A={LOCALAPPDATA}\x|B|=y gives A mapped to the local app data path plus \x. B has
                // no '=' (k is -1) and =y has k of 0, so both are dropped. A repeated key keeps
                // its last value.
                foreach (var kv in Meta("AppEnv").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int k = kv.IndexOf('=');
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
                // For example, SARK_DB_PATH set to C:\d\app.db gives C:\d. Without it, the folder
                // is LocalApplicationData\ProductId.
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

        static string Meta(string key)
        {
            // Returns the first attribute's value whose key matches, or an empty string when there
            // is none. Callers such as AppExe depend on this by comparing against an empty string.
            return Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
                .Cast<AssemblyMetadataAttribute>().Where(a => a.Key == key).Select(a => a.Value)
                .FirstOrDefault() ?? "";
        }

        /// <summary>マニフェストを探す先（; 区切り）。</summary>
        public static string[] DefaultSources
        {
            get
            {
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
                // Per-user location LocalApplicationData\Programs\ProductId, used when neither
                // --dir nor the registry gives a folder.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "Programs", ProductId);
            }
        }
    }
}
