/*
 * Installs, updates, starts and removes a desktop app for the current user only. Install reads a
 * release description from the first source that answers, then checks its version and ECDSA
 * signature. It downloads the zip with retries, checks its size and SHA-256, and unpacks it into a
 * versioned app-<version> folder. Then it registers through current-user registry keys, shortcuts,
 * a daily scheduled task and user environment variables. NewerRelease is the time-limited check
 * made when a shortcut starts the app, and Launch starts the chosen exe. The installed state comes
 * only from app-* folder names that hold the app exe, so finding, pruning and reporting versions
 * all depend on that naming.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Velvitra.Setup
{
    internal static class Installer
    {
        // Broadcasts that the user environment changed, so running programs pick up the new values.
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, UIntPtr wParam, string lParam, uint flags, uint timeout, out UIntPtr result);

        /// <summary>
        /// Serializes appends to setup.log between threads of this process, for example the
        /// background release read in NewerRelease and the caller's own logging.
        /// </summary>
        private static readonly object LogLock = new object();

        // ------------------------------------------------------------------ log

        public static void Log(string dir, string line)
        {
            // Logging must never stop an install, so a missing or locked log folder or file is
            // ignored and the line is lost.
            try
            {
                Directory.CreateDirectory(dir);
                // The timestamp is local time, and two spaces separate it from the message.
                lock (LogLock) { File.AppendAllText(Path.Combine(dir, "setup.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine); }
            }
            catch { /* best effort */ }
        }

        // ------------------------------------------------------------------ releases

        private static void PrepareNetwork()
        {
            // These are process-wide static settings, so they also apply to the package download
            // that follows.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
            ServicePointManager.DefaultConnectionLimit = 8;
        }

        /// <summary>
        /// Builds a request but does not send it: both FindRelease and Download call GetResponse on
        /// it themselves.
        /// </summary>
        private static HttpWebRequest Open(string url, int timeoutMs)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // The user agent is the product id followed by "Setup/" and the setup assembly's
            // version.
            request.UserAgent = Config.ProductId + "Setup/" + typeof(Installer).Assembly.GetName().Version;
            request.Timeout = timeoutMs;
            // The same limit covers getting the response and each later read from its stream, so a
            // stalled transfer also times out.
            request.ReadWriteTimeout = timeoutMs;
            request.AllowAutoRedirect = true;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return request;
        }

        /// <summary>Reads the first release list that can be reached, in order.</summary>
        public static Release FindRelease(string[] sources, out string from, Action<string> log, int timeoutMs = 15000)
        {
            // Sources are tried strictly in order, and the first one that gives a complete release
            // wins.
            PrepareNetwork();
            Exception lastProblem = null;
            foreach (string source in sources)
            {
                try
                {
                    string text;
                    // A source may be a local file path as well as a web address, which lets tests
                    // and offline installs use a file on disk.
                    if (File.Exists(source)) text = File.ReadAllText(source);
                    else
                        using (HttpWebResponse response = (HttpWebResponse)Open(source, timeoutMs).GetResponse())
                        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd();
                    // A release that parses but lacks a version, a package url or a package hash
                    // counts as a failure of that source, so the loop moves on to the next one.
                    Release found = new JavaScriptSerializer().Deserialize<Release>(text);
                    if (found == null || string.IsNullOrEmpty(found.version) || found.package == null
                        || string.IsNullOrEmpty(found.package.url) || string.IsNullOrEmpty(found.package.sha256))
                        throw new InvalidDataException("the release list at " + source + " is incomplete");
                    // The caller needs the winning source to resolve a relative package address.
                    from = source;
                    return found;
                }
                catch (Exception problem)
                {
                    lastProblem = problem;
                    // Each failure is logged, but only the last one is kept for the final message.
                    log("could not read " + source + ": " + problem.Message);
                }
            }
            // The out parameter must be set before throwing; it is null when no source worked.
            from = null;
            // An empty source list reaches here with no problem recorded, and the message then has
            // no detail in brackets.
            throw new InvalidOperationException("Could not reach the Velvitra download. Check the internet connection and try again." + (lastProblem == null ? "" : " (" + lastProblem.Message + ")"));
        }

        // ------------------------------------------------------------------ trust

        private static byte[] SignedText(Release rel)
        {
            // Both signer and verifier must build these bytes exactly alike, for example
            // "velvitra-release|2.4.1|<lowercase hex>|1048576". A release list with no size gives
            // "|0". The hash is lowercased so the list may use either case. Changing the order or
            // the separator breaks every existing signature.
            return Encoding.UTF8.GetBytes("velvitra-release|" + rel.version + "|" + rel.package.sha256.ToLowerInvariant() + "|" + rel.package.size);
        }

        /// <summary>
        /// Returns false, and never throws, when the built-in public key or the release signature
        /// is missing, either is not valid base64, the key blob cannot be imported, or the check
        /// fails. The key is an ECC public blob, and the check is ECDSA with SHA-256 over the bytes
        /// from SignedText.
        /// </summary>
        public static bool SignatureValid(Release rel)
        {
            string key = Config.PublicKey;
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(rel.signature)) return false;
            try
            {
                using (CngKey imported = CngKey.Import(Convert.FromBase64String(key), CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ecdsa = new ECDsaCng(imported) { HashAlgorithm = CngAlgorithm.Sha256 })
                    return ecdsa.VerifyData(SignedText(rel), Convert.FromBase64String(rel.signature));
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------ local state

        private static Version Parse(string v)
        {
            // Turns a version text into something that can be compared, falling back to 0.0 so
            // that unreadable versions sort lowest and never throw.
            Version parsed;
            if (string.IsNullOrEmpty(v)) return new Version(0, 0);
            // Only the leading digits and dots are kept. For example, "2.4.1-beta" becomes
            // "2.4.1". "v2.4" keeps nothing and gives 0.0, and so does "5", because
            // Version.TryParse needs at least two parts.
            if (!Version.TryParse(new string(v.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()), out parsed)) return new Version(0, 0);
            return parsed;
        }

        /// <summary>The installed version number, or null when there is no install here.</summary>
        public static string InstalledVersion(string dir)
        {
            // Any file system error is treated as having no install.
            try
            {
                if (!Directory.Exists(dir)) return null;
                // Substring(4) drops the "app-" prefix. Folders without the app exe, such as a
                // half-built one, are ignored, and the highest parsed version wins, so "app-10.0"
                // beats "app-9.9".
                return Directory.GetDirectories(dir, "app-*")
                    .Where(d => File.Exists(Path.Combine(d, Config.AppExe)))
                    .Select(d => Path.GetFileName(d).Substring(4))
                    .OrderByDescending(Parse).FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the path in the same way Install does, so it points at the newest folder that
        /// actually holds the exe.
        /// </summary>
        public static string InstalledExe(string dir)
        {
            string version = InstalledVersion(dir);
            return version == null ? null : Path.Combine(dir, "app-" + version, Config.AppExe);
        }

        /// <summary>
        /// True when any running process with the app's file name was started from a path that
        /// begins with the install folder text, compared without regard to case.
        /// </summary>
        public static bool AppRunning(string dir)
        {
            try
            {
                // Any failure to list processes is taken to mean the app is not running.
                foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Config.AppExe)))
                {
                    // MainModule throws for a process that has exited or cannot be inspected; such
                    // a process is skipped, not counted.
                    try { if (process.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) return true; }
                    catch { /* process already gone */ }
                }
            }
            catch { /* ignore */ }
            // No matching process was found, or the process list could not be read.
            return false;
        }

        // ------------------------------------------------------------------ do we need to install?

        /// <summary>
        /// The shortcut-start fast path. Returns the release to install, or null when the installed version should be started as it is. Never enforces.
        /// The check is given a time budget: past it the installed app is opened as it is.
        /// </summary>
        public static Release NewerRelease(Options o, string dir, int budgetMs)
        {
            // Every outcome is logged to setup.log in the install folder, since this path has no
            // window to show errors in.
            Action<string> log = s => Log(dir, s);
            try
            {
                // Skips the network entirely when no network interface is up, so an offline start
                // is not delayed.
                if (!NetworkInterface.GetIsNetworkAvailable()) { log("start: offline, opening the app"); return null; }

                // Command-line sources replace the built-in ones only when at least one was given.
                string[] sources = (o.Sources != null && o.Sources.Length > 0) ? o.Sources : Config.DefaultSources;
                string from = null;
                // The read of the release list is what can stall on a dead network connection, so it is the part that is held to the budget.
                Task<Release> reading = Task.Run(() => FindRelease(sources, out from, log, budgetMs));
                // The extra 1500 ms lets the last per-source timeout run out before waiting stops.
                // With several sources, FindRelease can still take longer than this, and the read
                // then carries on in the background while its result is ignored.
                if (!reading.Wait(budgetMs + 1500)) { log("start: no answer in time, opening the app"); return null; }

                // If FindRelease threw, Result throws an AggregateException, which the catch below
                // unwraps to show the real message.
                Release latest = reading.Result;
                string installed = InstalledVersion(dir);
                // An install that is the same version or newer needs no update. When there is no
                // install, the release is always returned, as long as it passes the signature
                // check.
                if (installed != null && Parse(installed) >= Parse(latest.version)) return null;

                // A newer release that cannot be verified is not offered, and the installed app
                // starts instead, unless unsigned releases were allowed.
                if (!SignatureValid(latest) && !o.AllowUnsigned) { log("start: a newer release was found but could not be verified"); return null; }
                return latest;
            }
            catch (Exception problem) { log("start: could not check (" + (problem.InnerException == null ? problem.Message : problem.InnerException.Message) + "), opening the app"); return null; }
        }

        // ------------------------------------------------------------------ install

        public static Result Install(Options o, Action<string, double> report, CancellationToken ct)
        {
            // Everything below, including the log, uses this folder, which is the option if one
            // was given and the default folder otherwise.
            string dir = string.IsNullOrEmpty(o.Dir) ? Config.DefaultDir : o.Dir;
            Action<string> log = s => Log(dir, s);
            // Ok stays false unless a path below sets it, so an early throw yields a failed result
            // with the error message.
            Result result = new Result();
            // Set only once a download path is known, so the finally block cleans up only what
            // this run created.
            string package = null;
            try
            {
                // Created first so the log and the download folder can be written.
                Directory.CreateDirectory(dir);

                // The report values are fractions of the whole job, rising from 0 to 1.0.
                report("Looking for the latest version", 0.02);
                // Without a timeout argument, FindRelease uses its 15 second default for each
                // source.
                string from;
                string[] sources = (o.Sources != null && o.Sources.Length > 0) ? o.Sources : Config.DefaultSources;
                // If no source answers, FindRelease throws and the install ends as a failure with
                // its message.
                Release rel = FindRelease(sources, out from, log);
                log("release " + rel.version + " from " + from);

                // Force reinstalls even when the installed version is the same or newer.
                string installed = InstalledVersion(dir);
                // When nothing needs installing, registration is still refreshed, which repairs
                // shortcuts, keys and the scheduled task.
                if (installed != null && !o.Force && Parse(installed) >= Parse(rel.version))
                {
                    result.Ok = true; result.Version = installed; result.ExePath = Path.Combine(dir, "app-" + installed, Config.AppExe);
                    result.Message = Config.ProductName + " " + installed + " is up to date.";
                    log(result.Message);
                    if (!o.NoRegister) Register(dir, installed, result.ExePath, o, log);
                    return result;
                }

                // Checked after the up-to-date test, so an unsigned release that is not needed
                // never blocks the run.
                if (!SignatureValid(rel))
                {
                    if (!o.AllowUnsigned) throw new InvalidOperationException("This download could not be verified, so it was not installed.");
                    // With AllowUnsigned, an unverified release goes ahead but leaves this warning
                    // in the log.
                    log("WARNING: unsigned release accepted (--allow-unsigned)");
                }

                // A package address is usually relative to the release list that named it.
                string url = new Uri(new Uri(from.Contains("://") ? from : new Uri(Path.GetFullPath(from)).AbsoluteUri), rel.package.url).ToString();
                package = Path.Combine(dir, "download", "velvitra-" + rel.version + ".zip");
                // The download folder sits inside the install folder; the finally block removes it
                // again if it is empty.
                Directory.CreateDirectory(Path.GetDirectoryName(package));

                // The download takes up 5% to 85% of the bar. For example, 40 MB done of 80 MB
                // gives 0.05 + 0.8 × 0.5 = 0.45, and an unknown total stays at 0.05.
                Download(url, package, rel.package.size, (done, total) => report("Downloading " + Config.ProductName + " " + rel.version, 0.05 + 0.8 * (total > 0 ? (double)done / total : 0)), ct, log);

                // Only these two checks tie the downloaded bytes to the signed release, since the
                // signature covers the hash and size, not the file.
                report("Checking the download", 0.87);
                // A size of 0 in the release skips the size check, and the hash check still
                // applies.
                if (rel.package.size > 0 && new FileInfo(package).Length != rel.package.size) throw new InvalidDataException("The download is the wrong size.");
                // Compared without regard to case, because the release may write the hash in upper
                // or lower case.
                if (!string.Equals(Sha256(package), rel.package.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The download is damaged.");

                // Unpacking goes into a side folder and is moved into place only once it holds the
                // app exe, so a failed unpack never looks like an install to InstalledVersion.
                report("Installing", 0.9);
                string target = Path.Combine(dir, "app-" + rel.version);
                string build = target + ".new";
                // Clears anything left in the side folder by an earlier failed run.
                SafeDelete(build);
                Extract(package, build);
                // An archive without the app exe at its top level is rejected before the existing
                // version folder is touched.
                if (!File.Exists(Path.Combine(build, Config.AppExe))) throw new InvalidDataException("The download does not contain " + Config.AppExe + ".");
                // SafeDelete hides failures. If the old folder is still in use, Move throws
                // because the target exists, and the install reports that failure.
                SafeDelete(target);
                Directory.Move(build, target);

                // The copy of the installer is kept next to the version folders because the
                // shortcuts, the uninstall entry and the scheduled task all point at it, so it
                // must be in place before Register.
                result.ExePath = Path.Combine(target, Config.AppExe);
                CopySelf(dir, log);
                if (!o.NoRegister)
                {
                    // The older installer is removed only when registering, so a NoRegister
                    // install leaves it alone.
                    RemoveLegacyInstall(log);
                    Register(dir, rel.version, result.ExePath, o, log);
                }
                // Runs last, so a failure in any step before it leaves the older versions in
                // place. Leftover ".new" folders also match app-* and are removed here.
                RemoveOldVersions(dir, rel.version, log);

                result.Ok = true; result.Installed = true; result.Version = rel.version;
                result.Message = Config.ProductName + " " + rel.version + " is installed.";
                log(result.Message);
                report(Config.ProductName + " is ready", 1.0);
            }
            catch (OperationCanceledException)
            {
                // The cancellation thrown from the download loop ends here with a plain message
                // and no stack trace in the log.
                result.Ok = false; result.Message = "Cancelled."; log("cancelled");
            }
            catch (Exception problem)
            {
                // The full exception, with its stack trace, goes to the log, and only its message
                // goes to the caller.
                result.Ok = false; result.Message = problem.Message; log("failed: " + problem);
            }
            finally
            {
                // The zip is always removed, whether the install worked or not. The folder is
                // deleted only when empty, and a failed file delete skips the folder delete.
                if (package != null) try { File.Delete(package); Directory.Delete(Path.GetDirectoryName(package), false); } catch { /* leave it */ }
            }
            return result;
        }

        /// <summary>
        /// Makes up to three attempts with waits of 1.5 s and then 3 s between them. Each attempt
        /// starts the file again from nothing.
        /// </summary>
        private static void Download(string url, string path, long expected, Action<long, long> progress, CancellationToken ct, Action<string> log)
        {
            Exception last = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    // Local paths and file: URLs are copied, not streamed, and progress jumps
                    // straight to complete.
                    if (File.Exists(url) || url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url, path, true);
                        progress(1, 1);
                        return;
                    }
                    using (HttpWebResponse response = (HttpWebResponse)Open(url, 30000).GetResponse())
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // Falls back to the size from the release when the server sends no length.
                        // When both are 0, the progress callback gets a total of 0.
                        long total = response.ContentLength > 0 ? response.ContentLength : expected;
                        byte[] buffer = new byte[81920];
                        long done = 0;
                        int n;
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Cancellation is checked after each block read, so it takes effect
                            // after at most one more read.
                            ct.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, n);
                            done += n;
                            progress(done, total);
                        }
                    }
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception problem)
                {
                    last = problem; log("download attempt " + attempt + " failed: " + problem.Message);
                    if (attempt < 3) Thread.Sleep(1500 * attempt);
                }
            }
            // The last attempt's error message is added in brackets.
            throw new InvalidOperationException("The download did not finish. Check the internet connection and try again. (" + (last == null ? "" : last.Message) + ")");
        }

        private static string Sha256(string path)
        {
            // Returns the hash as lowercase hex without separators, the same form SignedText uses.
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Unpacks the zip, overwriting any files already there.
        /// </summary>
        private static void Extract(string zip, string dest)
        {
            Directory.CreateDirectory(dest);
            // The trailing separator stops a sibling folder whose name begins with the same text
            // from passing the check below.
            string root = Path.GetFullPath(dest) + Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.GetFullPath(Path.Combine(dest, entry.FullName));
                    // Rejects any entry whose full path, such as one with "..\", would land
                    // outside the target folder, and stops the whole unpack.
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The download holds a file outside its folder.");
                    // Zip entries ending in "/" are folders with no data, so they are only
                    // created.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
        }

        /// <summary>
        /// Removes a folder and everything in it, and does nothing when the folder is missing or
        /// cannot be deleted.
        /// </summary>
        private static void SafeDelete(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { /* in use */ } }

        /// <summary>
        /// Copies the running installer into the install folder under the setup name. A failure is
        /// only logged and does not stop the install.
        /// </summary>
        private static void CopySelf(string dir, Action<string> log)
        {
            try
            {
                string self = Assembly.GetExecutingAssembly().Location;
                string target = Path.Combine(dir, Config.SetupExe);
                // Running from that copy already, for example when started from a shortcut, would
                // mean copying a file onto itself, so it is skipped.
                if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) return;
                File.Copy(self, target, true);
            }
            catch (Exception problem) { log("could not keep a copy of the installer: " + problem.Message); }
        }

        /// <summary>
        /// Tries to delete every app-* folder except the one for the kept version; a folder whose
        /// files are in use is kept and logged.
        /// </summary>
        private static void RemoveOldVersions(string dir, string keep, Action<string> log)
        {
            try
            {
                foreach (string folder in Directory.GetDirectories(dir, "app-*"))
                {
                    string name = Path.GetFileName(folder);
                    if (name == "app-" + keep) continue;
                    try { Directory.Delete(folder, true); log("removed " + name); }
                    catch { log("kept " + name + " (still in use)"); }
                }
            }
            catch { /* ignore */ }
        }

        // ------------------------------------------------------------------ registration

        private static void Register(string dir, string version, string exe, Options o, Action<string> log)
        {
            // A failure at any step ends the rest of registration, which is only logged, and the
            // install still counts as done.
            try
            {
                // The installer copy in the install folder, not the app exe, is what the shortcuts
                // and uninstall entry use.
                string setup = Path.Combine(dir, Config.SetupExe);
                SetUserEnvironment(log);

                using (RegistryKey app = Registry.CurrentUser.CreateSubKey(Config.AppKey))
                { app.SetValue("Version", version); app.SetValue("InstallDir", dir); }

                using (RegistryKey un = Registry.CurrentUser.CreateSubKey(Config.UninstallKey))
                {
                    un.SetValue("DisplayName", Config.ProductName);
                    un.SetValue("DisplayVersion", version);
                    un.SetValue("Publisher", "Velvitra");
                    un.SetValue("DisplayIcon", setup);
                    un.SetValue("InstallLocation", dir);
                    un.SetValue("UninstallString", "\"" + setup + "\" --uninstall");
                    un.SetValue("QuietUninstallString", "\"" + setup + "\" --uninstall --silent");
                    un.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    un.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is in kilobytes and capped to fit a DWORD. For example, 150 MB
                    // of files gives 153600.
                    un.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, DirSize(Path.GetDirectoryName(exe)) / 1024), RegistryValueKind.DWord);
                }

                string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Config.ProductName + ".lnk");
                // The shortcuts start the installer with --launch, not the app directly, so a
                // start can first run the update check.
                Shortcut(startMenu, setup, "--launch", Config.ProductName);
                if (!o.NoDesktopIcon)
                {
                    string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Config.ProductName + ".lnk");
                    Shortcut(desktop, setup, "--launch", Config.ProductName);
                }

                // The old task is removed first so a changed installer path or schedule replaces
                // it.
                Run("schtasks.exe", "/Delete /TN \"" + Config.TaskName + "\" /F", log);
                ScheduleUpdates(setup, log);
            }
            catch (Exception problem) { log("could not register: " + problem.Message); }
        }

        /// <summary>
        /// Returns 0 when the folder cannot be read, so the uninstall entry shows a size of 0 and
        /// registration does not fail.
        /// </summary>
        private static long DirSize(string d) { try { return new DirectoryInfo(d).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); } catch { return 0; } }

        /// <summary>
        /// Uses the WScript.Shell COM object through late binding. An existing shortcut at the same
        /// path is overwritten.
        /// </summary>
        private static void Shortcut(string lnk, string target, string arguments, string description)
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = shell.CreateShortcut(lnk);
            link.TargetPath = target;
            link.Arguments = arguments;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            // ",0" picks the first icon in the target file.
            link.IconLocation = target + ",0";
            link.Description = description;
            link.Save();
        }

        private static void ScheduleUpdates(string setup, Action<string> log)
        {
            // Quotes are escaped inside /TR, so a path with spaces survives, for example /TR
            // "\"C:\My App\setup.exe\" --update --silent", run daily at 12:30.
            Run("schtasks.exe", "/Create /TN \"" + Config.TaskName + "\" /TR \"\\\"" + setup + "\\\" --update --silent\" /SC DAILY /ST 12:30 /F", log);
        }

        /// <summary>
        /// Runs a tool with no window and waits up to 15 s. A non-zero exit code is logged only if
        /// the tool finished in that time, and start errors are logged, not thrown.
        /// </summary>
        private static void Run(string file, string args, Action<string> log)
        {
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(file, args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
                { process.WaitForExit(15000); if (process.HasExited && process.ExitCode != 0) log(file + " exited " + process.ExitCode); }
            }
            catch (Exception problem) { log(file + ": " + problem.Message); }
        }

        // ------------------------------------------------------------------ removal

        public static Result Uninstall(Options o, Action<string, double> report)
        {
            // Works even without a registry entry, because everything is found from the folder and
            // fixed names.
            string dir = string.IsNullOrEmpty(o.Dir) ? Config.DefaultDir : o.Dir;
            // The log goes to the temp folder because the install folder, and its setup.log, is
            // about to be deleted.
            Action<string> log = s => Log(Path.GetTempPath(), "[uninstall] " + s);
            Result result = new Result();
            try
            {
                report("Closing " + Config.ProductName, 0.1);
                // App processes started from this folder are closed first so their files can be
                // deleted. Each one gets up to 5 s to exit after being killed.
                foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Config.AppExe)))
                {
                    try { if (process.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) { process.Kill(); process.WaitForExit(5000); } }
                    catch { /* ignore */ }
                }

                report("Removing shortcuts", 0.4);
                TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Config.ProductName + ".lnk"));
                TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Config.ProductName + ".lnk"));
                Run("schtasks.exe", "/Delete /TN \"" + Config.TaskName + "\" /F", log);
                ClearUserEnvironment(log);
                // The false argument means a missing key is not an error.
                try { Registry.CurrentUser.DeleteSubKeyTree(Config.UninstallKey, false); } catch { /* ignore */ }
                try { Registry.CurrentUser.DeleteSubKeyTree(Config.AppKey, false); } catch { /* ignore */ }

                report("Removing the program", 0.7);
                // Folders still in use are silently left behind.
                foreach (string folder in SafeDirs(dir, "app-*")) SafeDelete(folder);
                SafeDelete(Path.Combine(dir, "download"));

                // A running installer inside the folder cannot delete its own exe. A separate cmd
                // therefore waits about two seconds, through three pings, so that this process can
                // exit, then removes the whole folder.
                if (Assembly.GetExecutingAssembly().Location.StartsWith(dir, StringComparison.OrdinalIgnoreCase) && Directory.Exists(dir))
                {
                    string cleanUp = "/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + dir + "\"";
                    Process.Start(new ProcessStartInfo("cmd.exe", cleanUp) { CreateNoWindow = true, UseShellExecute = false });
                }
                else SafeDelete(dir);

                // Only the install folder, registry keys, shortcuts, task and environment values
                // are removed; the data folder is never deleted.
                result.Ok = true; result.Message = Config.ProductName + " was removed. Your pharmacy's data was left in place.";
                report(Config.ProductName + " was removed", 1.0);
            }
            catch (Exception problem) { result.Ok = false; result.Message = problem.Message; }
            // Most steps hide their own errors, so Ok is false only for an error outside them,
            // such as failing to start cmd.
            return result;
        }

        /// <summary>
        /// Returns an empty list instead of throwing when the folder is missing or cannot be read.
        /// </summary>
        private static IEnumerable<string> SafeDirs(string dir, string pattern) { try { return Directory.Exists(dir) ? Directory.GetDirectories(dir, pattern) : new string[0]; } catch { return new string[0]; } }
        private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { /* ignore */ } }

        /// <summary>
        /// Adds the app's user environment variables and creates the data folder. Values that
        /// already exist are never overwritten, so the user's own settings win.
        /// </summary>
        private static void SetUserEnvironment(Action<string> log)
        {
            try
            {
                var variables = Config.AppEnv;
                // With no variables configured, the data folder is not created here either.
                if (variables.Count == 0) return;

                using (RegistryKey env = Registry.CurrentUser.CreateSubKey("Environment"))
                    foreach (KeyValuePair<string, string> pair in variables)
                    {
                        if (env.GetValue(pair.Key) != null) continue; // already there: leave it be
                        env.SetValue(pair.Key, pair.Value, RegistryValueKind.String);
                    }

                UIntPtr result;
                // HWND_BROADCAST with WM_SETTINGCHANGE and "Environment", aborting for hung
                // windows and giving up after 3 s, so a frozen window cannot stall registration.
                SendMessageTimeout(new IntPtr(0xFFFF), 0x1A, UIntPtr.Zero, "Environment", 0x2, 3000, out result);

                string data = Config.DataDir;
                if (!string.IsNullOrEmpty(data)) Directory.CreateDirectory(data);
            }
            catch (Exception problem) { log("could not set the user environment: " + problem.Message); }
        }

        /// <summary>Removing is the clean place to hand the default back: only values that still match the installer's go.</summary>
        private static void ClearUserEnvironment(Action<string> log)
        {
            try
            {
                // Opened for writing; a missing Environment key means there is nothing to clear.
                using (RegistryKey env = Registry.CurrentUser.OpenSubKey("Environment", true))
                {
                    if (env == null) return;
                    foreach (KeyValuePair<string, string> pair in Config.AppEnv)
                        if (string.Equals(env.GetValue(pair.Key) as string, pair.Value, StringComparison.OrdinalIgnoreCase)) env.DeleteValue(pair.Key, false);
                }
            }
            catch (Exception problem) { log("could not clear the user environment: " + problem.Message); }
        }

        /// <summary>
        /// Hands over from the old Inno Setup installer: its installed copy of the app is removed, quietly, the way its own uninstaller says to.
        /// </summary>
        private static void RemoveLegacyInstall(Action<string> log)
        {
            // An empty key setting turns the legacy removal off.
            string legacyKey = Config.LegacyUninstallKey;
            if (string.IsNullOrEmpty(legacyKey)) return;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(legacyKey))
                {
                    // The quiet command is preferred, and the normal one is the fallback.
                    string uninstall = key == null ? null : (key.GetValue("QuietUninstallString") as string ?? key.GetValue("UninstallString") as string);
                    if (string.IsNullOrEmpty(uninstall)) { log("no older installer to remove"); return; }

                    string file = uninstall.StartsWith("\"") ? uninstall.Substring(1, uninstall.IndexOf('"', 1) - 1) : uninstall.Split(' ')[0];
                    if (!File.Exists(file)) { log("the older installer's uninstaller is gone: " + file); return; }

                    // These switches run the old uninstaller without any window, message box or
                    // restart.
                    var process = Process.Start(new ProcessStartInfo(file, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = false, CreateNoWindow = true });
                    // Waits up to two minutes. A timeout is only logged, and the uninstaller may
                    // still finish later.
                    if (process.WaitForExit(120000)) log("removed the older installer (exit " + process.ExitCode + ")");
                    else log("the older uninstaller did not finish in time");
                }
            }
            catch (Exception problem) { log("could not remove the older installer: " + problem.Message); }
        }

        // ------------------------------------------------------------------ run the app

        public static void Launch(string exe)
        {
            try
            {
                // Started directly so the environment below can be passed, in the data folder when there is one.
                var startInfo = new ProcessStartInfo(exe) { UseShellExecute = false };
                // The data folder is created on each start in case it was removed since install.
                string data = Config.DataDir;
                if (!string.IsNullOrEmpty(data)) { try { Directory.CreateDirectory(data); } catch { /* ignore */ } }
                // Falls back to the exe's folder when no data folder is configured or it could not
                // be created.
                startInfo.WorkingDirectory = !string.IsNullOrEmpty(data) && Directory.Exists(data) ? data : Path.GetDirectoryName(exe);

                foreach (var pair in Config.AppEnv)
                    if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(pair.Key))) startInfo.EnvironmentVariables[pair.Key] = pair.Value;

                // Any start error is dropped silently, so the caller gets no sign that the app did
                // not start.
                Process.Start(startInfo);
            }
            catch { /* ignore */ }
        }
    }
}
