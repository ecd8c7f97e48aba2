/*
 * Checks the updater against update folders served by Python's http.server on loopback. It covers
 * finding a newer build from an update.txt manifest or from the folder's listing page, downloading
 * and staging that build, and refusing bad hashes, foreign hosts and builds that aren't newer.
 * Site builds each folder: it zips a padded copy of the test assembly as the package, puts the
 * zip's hash where the manifest says SHA, and starts a server for the folder. Tests read
 * Updater.Check's result, then pass the returned UpdateInfo to DownloadAndStage, sometimes after
 * altering it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Xunit;

namespace YunXLite.Tests
{
    public class UpdaterTests
    {
        /// <summary>Serves dir with Python's own http.server, as the README does.</summary>
        internal static string Serve(string dir)
        {
            // Each call starts its own python process on a fresh port, which Stand.StartPython
            // arranges to kill when the tests end.
            int port = Stand.FreePort();
            Stand.StartPython("-m http.server " + port + " --bind 127.0.0.1", dir);
            Stand.WaitListening(port);
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>Zips exe as the package's YunX-Lite.exe and returns the zip's SHA256.</summary>
        static string Package(string dir, string name, string exe)
        {
            string zip = Path.Combine(dir, name);
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
                z.CreateEntryFromFile(exe, "YunX-Lite.exe");
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "");
        }

        /// <summary>
        /// This test assembly is built as version 1.4.8, so it stands in for a 1.4.8 build, padded past the
        /// updater's 50 KB floor (bytes after a PE image don't change it).
        /// </summary>
        static string Build148()
        {
            string exe = Path.Combine(Stand.NewDir(), "YunX-Lite.exe");
            byte[] image = File.ReadAllBytes(typeof(UpdaterTests).Assembly.Location);
            // Array.Resize pads with zero bytes up to 65536 when the assembly is smaller and
            // leaves a larger one untouched.
            Array.Resize(ref image, Math.Max(image.Length, 64 * 1024));
            File.WriteAllBytes(exe, image);
            return exe;
        }

        static string Site(string manifest, string packageExe)
        {
            string dir = Stand.NewDir();
            // With no package, SHA becomes an empty string. With no manifest, no update.txt is
            // written and the server answers with its directory listing.
            string sha = packageExe == null ? "" : Package(dir, "YunX-Lite-1.4.8-win64.zip", packageExe);
            if (manifest != null) File.WriteAllText(Path.Combine(dir, "update.txt"), manifest.Replace("SHA", sha));
            return Serve(dir);
        }

        [Fact]
        public void Finds_downloads_and_checks_a_newer_version()
        {
            string err;
            // The key=value manifest names the version, the zip and its hash.
            UpdateInfo info = Updater.Check(Site("version=1.4.8\nfile=YunX-Lite-1.4.8-win64.zip\nsha256=SHA", Build148()), out err);
            Assert.Null(err);
            Assert.Equal("1.4.8", info.Version);
            string exe = Updater.DownloadAndStage(info, null);
            // The staged exe's file version shows that the zip's content was unpacked, not just
            // downloaded.
            Assert.Equal("1.4.8.0", FileVersionInfo.GetVersionInfo(exe).FileVersion);
        }

        [Fact]
        public void Reports_up_to_date_and_an_unreachable_site()
        {
            string err;
            // A bare "1.4.7" line is no newer than the running build: Check returns null with no
            // error, which counts as up to date.
            Assert.Null(Updater.Check(Site("1.4.7", null), out err));
            Assert.Null(err);
            // Nothing listens on a freshly found free port, so Check returns null and sets err.
            Assert.Null(Updater.Check("http://127.0.0.1:" + Stand.FreePort() + "/", out err));
            Assert.Equal("无法连接更新服务器", err);
        }

        [Fact]
        public void Update_txt_wins_over_the_listing_page_that_is_read_without_it()
        {
            string err;
            // update.txt says 1.4.7 while the folder also holds a 1.4.8 zip; the manifest decides.
            Assert.Null(Updater.Check(Site("version=1.4.7", Build148()), out err));
            UpdateInfo info = Updater.Check(Site(null, Build148()), out err);
            Assert.Equal("1.4.8", info.Version);
            Assert.EndsWith("/YunX-Lite-1.4.8-win64.zip", info.FileUrl);
            // A listing page past 128 KB, a folder of many older builds, is read whole.
            string dir = Stand.NewDir();
            // 2000 empty zips named as older versions make the listing page large, and the one
            // 1.4.8 package among them must still be found.
            for (int i = 0; i < 2000; i++) File.WriteAllText(Path.Combine(dir, "YunX-Lite-1.0." + i + "-win64.zip"), "");
            Package(dir, "YunX-Lite-1.4.8-win64.zip", Build148());
            Assert.Equal("1.4.8", Updater.Check(Serve(dir), out err).Version);
        }

        [Fact]
        public void Rejects_a_wrong_sha256_another_host_and_an_older_build()
        {
            string err;
            // The positional manifest form: version, file name and a hash of 64 zeros that the
            // package can't match.
            UpdateInfo info = Updater.Check(Site("1.4.8\nYunX-Lite-1.4.8-win64.zip\n" + new string('0', 64), Build148()), out err);
            Assert.Contains("SHA256", Assert.Throws<ShareException>(delegate { Updater.DownloadAndStage(info, null); }).Message);

            // The same info is reused with only FileUrl moved to another host.
            info.FileUrl = "http://other.example/YunX-Lite-1.4.8-win64.zip";
            Assert.Contains("不是本站地址", Assert.Throws<ShareException>(delegate { Updater.DownloadAndStage(info, null); }).Message);

            // Packages the program's own assembly, whose version is not above the running one, so
            // staging must refuse it.
            info = Updater.Check(Site("version=1.4.8\nfile=YunX-Lite-1.4.8-win64.zip", typeof(AppConfig).Assembly.Location), out err);
            Assert.Contains("不高于当前版本", Assert.Throws<ShareException>(delegate { Updater.DownloadAndStage(info, null); }).Message);
        }
    }
}
