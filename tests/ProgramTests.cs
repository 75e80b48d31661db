/*
 * Drives the setup through its real entry point with command-line arguments, as the start, a
 * shortcut, the uninstall entry or the daily task would. The tests cover install, update,
 * uninstall and an unknown argument, plus Installer.NewerRelease. Installs through Main do not set
 * NoRegister, and the uninstall test reads the current user's registry.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Velvitra.Setup.Tests
{
    /// <summary>Each job through the start, as a shortcut, the uninstall entry or the daily task runs it.</summary>
    public class ProgramTests : System.IDisposable
    {
        private readonly string root = Releases.TempDir();
        private string Dir { get { return Path.Combine(root, "install"); } }

        public void Dispose() { Directory.Delete(root, true); }

        private static int Main(params string[] args)
        {
            // The argument array is wrapped in an object array so it is passed as Main's single
            // string[] parameter; the cast takes Main's return value as the exit code.
            return (int)typeof(Installer).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        private string Release(string version) { return Releases.Make(Path.Combine(root, version), version); }

        private int Install(string list) { return Main("--silent", "--dir", Dir, "--source", list, "--allow-unsigned"); }

        [Fact]
        public void InstallKeepsTheSetupBesideTheApp()
        {
            Assert.Equal(0, Install(Release("1.0.0")));
            Assert.True(File.Exists(Path.Combine(Dir, "app-1.0.0", Config.AppExe)));
            Assert.True(File.Exists(Path.Combine(Dir, Config.SetupExe)));
        }

        [Fact]
        public void UpdateReplacesAnOlderInstallAndInstallsNothingWhereNoneIs()
        {
            string newer = Release("1.1.0");
            // No install exists yet, so the update exits with 0 and installs nothing.
            Assert.Equal(0, Main("--update", "--silent", "--dir", Dir, "--source", newer, "--allow-unsigned"));
            Assert.Null(Installer.InstalledVersion(Dir));

            Assert.Equal(0, Install(Release("1.0.0")));
            // Updating from 1.0.0 to 1.1.0 must remove the old version folder, not leave it beside
            // the new one.
            Assert.Equal(0, Main("--update", "--silent", "--dir", Dir, "--source", newer, "--allow-unsigned"));
            Assert.Equal("1.1.0", Installer.InstalledVersion(Dir));
            Assert.False(Directory.Exists(Path.Combine(Dir, "app-1.0.0")));
        }

        [Fact]
        public void UninstallRemovesTheFolderAndTheRegistryKeys()
        {
            Assert.Equal(0, Install(Release("1.0.0")));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(Config.AppKey));
            // As the uninstall entry runs it: no --dir, so the folder recorded at install is used.
            Assert.Equal(0, Main("--uninstall", "--silent"));
            Assert.False(Directory.Exists(Dir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Config.AppKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Config.UninstallKey));
        }

        [Fact]
        public void ShortcutStartOffersOnlyANewerTrustedRelease()
        {
            Assert.Equal(0, Install(Release("1.0.0")));
            string newer = Release("1.1.0");
            Assert.Equal("1.1.0", Installer.NewerRelease(new Options { Sources = new[] { newer }, AllowUnsigned = true }, Dir, 5000).version);
            // The offered release must be newer: the same 1.0.0 list gives null.
            Assert.Null(Installer.NewerRelease(new Options { Sources = new[] { Path.Combine(root, "1.0.0", "release.json") }, AllowUnsigned = true }, Dir, 5000));
            // Without AllowUnsigned the newer unsigned release is not offered.
            Assert.Null(Installer.NewerRelease(new Options { Sources = new[] { newer } }, Dir, 5000));
        }

        [Fact]
        public void UnknownArgumentFails()
        {
            // An unrecognised argument must give a non-zero exit code, even with --silent.
            Assert.NotEqual(0, Main("--silent", "--bogus"));
        }
    }
}
