/*
 * xUnit tests for Installer.Install and the installed-folder queries. Each test builds its
 * releases at run time with Releases.Make, under a temp root of its own, and deletes that root
 * afterwards. The Install helper sets NoRegister, ignores progress and cannot be cancelled. The
 * tests check that bad releases are refused, that a reinstall needs Force, that installed folders
 * are chosen by version, and that a release can be downloaded over HTTP.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Velvitra.Setup.Tests
{
    public class InstallerTests : System.IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh root, and Dispose
        /// removes it recursively.
        /// </summary>
        private readonly string root = Releases.TempDir();
        private string Dir { get { return Path.Combine(root, "install"); } }

        public void Dispose() { Directory.Delete(root, true); }

        private Result Install(bool allowUnsigned = true, bool force = false, params string[] sources)
        {
            return Installer.Install(new Options { Dir = Dir, Sources = sources, AllowUnsigned = allowUnsigned, Force = force, NoRegister = true },
                                     (step, done) => { }, CancellationToken.None);
        }

        [Fact]
        public void RefusesWhatCannotBeTrusted()
        {
            string good = Releases.Make(Path.Combine(root, "good"), "1.0.0");
            // This release is intact and unsigned, so refusing it here depends only on
            // AllowUnsigned being false.
            Assert.Contains("could not be verified", Install(false, false, good).Message);
            Assert.Contains("wrong size", Install(true, false, Releases.Make(Path.Combine(root, "size"), "1.0.0", size: 1)).Message);
            Assert.Contains("damaged", Install(true, false, Releases.Make(Path.Combine(root, "hash"), "1.0.0", sha256: new string('0', 64))).Message);
            // The archive holds an entry that climbs one folder up. The next line checks that it
            // was not written beside the app folders.
            Assert.Contains("outside its folder", Install(true, false, Releases.Make(Path.Combine(root, "slip"), "1.0.0", null, null, Config.AppExe, "../evil.txt")).Message);
            Assert.False(File.Exists(Path.Combine(Dir, "evil.txt")));
            // The archive holds only readme.txt, so the expected executable is absent.
            Assert.Contains("does not contain " + Config.AppExe, Install(true, false, Releases.Make(Path.Combine(root, "noexe"), "1.0.0", null, null, "readme.txt")).Message);

            // Every source fails: the message names the last failure.
            string incomplete = Path.Combine(root, "incomplete.json");
            File.WriteAllText(incomplete, "{\"version\":\"1.0.0\"}");
            // Sources are tried in order: missing.json does not exist and incomplete has no
            // package, so the message names the last source.
            Result unreachable = Install(true, false, Path.Combine(root, "missing.json"), incomplete);
            Assert.False(unreachable.Ok);
            Assert.Contains("the release list at " + incomplete + " is incomplete", unreachable.Message);
            // After every source has failed, the folder holds no installed version.
            Assert.Null(Installer.InstalledVersion(Dir));
        }

        [Fact]
        public void SameVersionIsInstalledAgainOnlyWithForce()
        {
            string list = Releases.Make(Path.Combine(root, "release"), "1.0.0");
            Assert.True(Install(true, false, list).Installed);
            // A second install of the same version still counts as Ok, but nothing is installed.
            Result again = Install(true, false, list);
            Assert.True(again.Ok);
            Assert.False(again.Installed);
            Assert.True(Install(true, true, list).Installed);
        }

        [Fact]
        public void HighestVersionFolderWinsAndLeftoversNever()
        {
            // app-10.0.0 must beat app-9.0.0, which a plain string comparison would not give, and
            // app-11.0.0.new must be ignored although its number is higher.
            foreach (string folder in new[] { "app-9.0.0", "app-10.0.0", "app-11.0.0.new" })
            {
                Directory.CreateDirectory(Path.Combine(Dir, folder));
                File.WriteAllText(Path.Combine(Dir, folder, Config.AppExe), "");
            }
            Assert.Equal("10.0.0", Installer.InstalledVersion(Dir));
            Assert.Equal(Path.Combine(Dir, "app-10.0.0", Config.AppExe), Installer.InstalledExe(Dir));
        }

        [Fact]
        public void InstallsOverHttpWithAPackageUrlRelativeToTheList()
        {
            string served = Path.Combine(root, "served");
            Releases.Make(served, "2.0.0");
            // Binding to port 0 lets the system pick a free port; the probe is stopped so the
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (HttpListener server = new HttpListener())
            {
                // HttpListener prefixes must end with a slash.
                server.Prefixes.Add("http://127.0.0.1:" + port + "/releases/");
                server.Start();
                Task.Run(() =>
                {
                    while (server.IsListening)
                    {
                        HttpListenerContext context;
                        // GetContext throws once the listener is stopped or disposed at the end of
                        // the using block, which ends this loop.
                        try { context = server.GetContext(); } catch (HttpListenerException) { return; } catch (System.ObjectDisposedException) { return; }
                        // Files are looked up by the last URL segment only. The package url
                        // velvitra-2.0.0.zip, relative to /releases/release.json, therefore
                        // resolves to /releases/velvitra-2.0.0.zip in the served folder.
                        string file = Path.Combine(served, context.Request.Url.Segments.Last());
                        if (File.Exists(file)) { byte[] body = File.ReadAllBytes(file); context.Response.OutputStream.Write(body, 0, body.Length); }
                        else context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                });
                Result result = Install(true, false, "http://127.0.0.1:" + port + "/releases/release.json");
                // The installer's message is passed as the failure text, so a failed download
                // shows why.
                Assert.True(result.Ok, result.Message);
                Assert.Equal("2.0.0", result.Version);
                Assert.True(File.Exists(Path.Combine(Dir, "app-2.0.0", Config.AppExe)));
            }
        }
    }
}
