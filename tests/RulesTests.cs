/*
 * Exercises the share-link parser, config loading, paged listing, login checks, the downloader's
 * resume and fallback paths and the download planner, against the stub netdisk and small loopback
 * HTTP servers. Most tests first write the config file through Stand and load it, because the
 * assertions rely on AppConfig.Load also deciding where Http sends requests. Open bundles the
 * steps every API test needs, in order: write a logged-in config, parse the link, create the API,
 * then call Init with the code before any List or GetDownload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace YunXLite.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Uses the fast stub; Config(false) writes credentials for all three platforms, so the
        /// returned API is logged in.
        /// </summary>
        static IShareApi Open(string link, string code)
        {
            Stand.Config(false);
            IShareApi api = Services.CreateApi(ShareLink.Parse(link, code), AppConfig.Load());
            api.Init(code);
            return api;
        }

        [Fact]
        public void Share_links_are_recognised_in_pasted_text_and_a_typed_code_wins()
        {
            // With an empty typed code, both the link and its code are picked out of the
            // surrounding pasted text. For this platform the leading "1" of the path segment is
            // not part of Key, so "1AbC-d_9" gives "AbC-d_9".
            ParsedLink p = ShareLink.Parse("链接：https://pan.baidu.com/s/1AbC-d_9 提取码：wx12 复制这段内容", "");
            Assert.Equal(new object[] { PlatformType.Baidu, "AbC-d_9", "wx12", "https://pan.baidu.com/s/1AbC-d_9" }, new object[] { p.Platform, p.Key, p.Pwd, p.Raw });
            // The surl query form gives the key with no leading "1" to drop, and the typed code is
            // trimmed, so " ab34 " becomes "ab34".
            p = ShareLink.Parse("https://pan.baidu.com/share/init?surl=AbC", " ab34 ");
            Assert.Equal(new object[] { PlatformType.Baidu, "AbC", "ab34" }, new object[] { p.Platform, p.Key, p.Pwd });
            // A typed code overrides the pwd query parameter.
            p = ShareLink.Parse("https://pan.quark.cn/s/7f3e9a?pwd=Q1w2", "typed");
            Assert.Equal(new object[] { PlatformType.Quark, "7f3e9a", "typed" }, new object[] { p.Platform, p.Key, p.Pwd });
            // A null code yields an empty Pwd, and the ".html" suffix is dropped from both Key and
            // Raw.
            p = ShareLink.Parse("https://www.123912.com/s/ab-CD.html", null);
            Assert.Equal(new object[] { PlatformType.Pan123, "ab-CD", "", "https://www.123912.com/s/ab-CD" }, new object[] { p.Platform, p.Key, p.Pwd, p.Raw });
            Assert.Equal(PlatformType.Unknown, ShareLink.Parse("https://pan.example.com/s/1abc", "").Platform);
        }

        [Fact]
        public void ApiHost_sends_every_request_to_this_machine_and_empty_changes_nothing()
        {
            // With ApiHost set, the scheme is removed and the rest of the URL is appended to the
            // host, so the rewritten path begins with the original host name.
            File.WriteAllLines(AppConfig.FilePath, new[] { "ApiHost=http://127.0.0.1:8765/" });
            AppConfig.Load();
            Assert.Equal("http://127.0.0.1:8765/pan.baidu.com/share/list?x=1", Http.Create("https://pan.baidu.com/share/list?x=1", null, true).RequestUri.ToString());
            // A config without an ApiHost line must turn the rewrite off again on Load; otherwise
            // the second assertion would still see the loopback prefix.
            File.WriteAllLines(AppConfig.FilePath, new[] { "SaveDir=/tmp/x" });
            AppConfig.Load();
            Assert.Equal("https://pan.baidu.com/share/list?x=1", Http.Create("https://pan.baidu.com/share/list?x=1", null, true).RequestUri.ToString());
        }

        [Fact]
        public void Config_defaults_and_a_login_id_that_is_made_once()
        {
            // With no file, Load must fall back to its defaults.
            File.Delete(AppConfig.FilePath);
            AppConfig cfg = AppConfig.Load();
            Assert.Equal(16, cfg.DownloadThreads);
            Assert.Equal("", cfg.BaiduCookie);
            Assert.Equal(32, cfg.LoginUuid.Length);
            // A second Load returning the same LoginUuid shows that the first Load wrote the
            // generated id to the file.
            Assert.Equal(cfg.LoginUuid, AppConfig.Load().LoginUuid);
            cfg.LastLink = "https://pan.quark.cn/s/x";
            cfg.SaveQuiet();
            Assert.Equal(cfg.LastLink, AppConfig.Load().LastLink);
        }

        [Theory, InlineData("B"), InlineData("Q"), InlineData("1")]
        public void Listing_reads_every_page(string platform)
        {
            // Removing "s1" and appending "many" points at the code-less folder of 130 files. For
            // example "…/s/1s1" becomes "…/s/1many", whose key is "many" once the leading "1" is
            // dropped, and "…/s/s1" becomes "…/s/many".
            string link = Stand.Link(platform).Replace("s1", "") + "many";
            // 130 entries span more than one page of every platform's listing, so the count
            // matches only if List follows every page.
            Assert.Equal(130, Open(link, "").List(Services.RootFid(ShareLink.Parse(link, "").Platform)).Count);
        }

        [Fact]
        public void Downloads_ask_for_a_login_first()
        {
            // Later lines override earlier ones, so the three credentials written by Config are
            // blanked here while ApiHost still points at the stub.
            Stand.Config(false, "BaiduCookie=", "QuarkCookie=", "Pan123Token=");
            foreach (string platform in new[] { "B", "Q", "1" })
            {
                ParsedLink link = ShareLink.Parse(Stand.Link(platform), Stand.Code);
                IShareApi api = Services.CreateApi(link, AppConfig.Load());
                api.Init(link.Pwd);
                FileItem big = api.List(Services.RootFid(link.Platform)).Find(delegate(FileItem f) { return f.Name == "big.bin"; });
                // Listing still works without a login; only GetDownload is refused, with a
                // ShareException whose message contains "需要登录".
                Assert.Contains("需要登录", Assert.Throws<ShareException>(delegate { api.GetDownload(big); }).Message);
            }
        }

        [Fact]
        public void A_single_stream_resumes_its_part_and_takes_a_complete_part_as_done()
        {
            IShareApi api = Open(Stand.Link("1"), Stand.Code);
            FileItem big = api.List("0").Find(delegate(FileItem f) { return f.Name == "big.bin"; });
            byte[] want = File.ReadAllBytes(Path.Combine(Stand.Share, "big.bin"));
            // The first pass starts with the first 1000 bytes already in big.bin.part; the second
            // starts with a part file holding the whole file. Both runs must return a path whose
            // bytes equal the original.
            foreach (int have in new[] { 1000, want.Length })
            {
                DownloadRequest req = new DownloadRequest();
                req.Url = api.GetDownload(big).Url;
                req.SaveDir = Stand.NewDir();
                req.FileName = "big.bin";
                // ExpectedSize is what lets the downloader see that a part file of want.Length
                // bytes is already complete.
                req.ExpectedSize = big.Size;
                File.WriteAllBytes(Path.Combine(req.SaveDir, "big.bin.part"), want.Take(have).ToArray());
                Assert.Equal(want, File.ReadAllBytes(Downloader.Download(req, null, new DownloadJob())));
            }
        }

        [Fact]
        public void Segmented_falls_back_to_one_stream_where_ranges_are_not_served_or_the_meta_is_stale()
        {
            string site = Stand.NewDir();
            File.Copy(Path.Combine(Stand.Share, "big.bin"), Path.Combine(site, "big.bin"));
            DownloadRequest req = new DownloadRequest();
            // Served by UpdaterTests.Serve, a plain python http.server, rather than by the stub or
            // ServeBytes.
            req.Url = UpdaterTests.Serve(site) + "big.bin";
            req.SaveDir = Stand.NewDir();
            req.FileName = "big.bin";
            req.Connections = 8;
            // A .meta left by another link is dropped, not resumed.
            File.WriteAllBytes(Path.Combine(req.SaveDir, "big.bin.part"), new byte[10]);
            // The meta's url line and its total of 10 bytes don't match this request, so the
            // downloader has to discard the meta and the 10-byte part file rather than resume
            // them.
            File.WriteAllText(Path.Combine(req.SaveDir, "big.bin.part.meta"), "YUNXSEG1\nurl aHR0cDovL290aGVy\ntotal 10\ncount 1\n0 0 9 10\n");
            Assert.Equal(File.ReadAllBytes(Path.Combine(site, "big.bin")), File.ReadAllBytes(Downloader.Download(req, null, new DownloadJob())));
            // A finished download leaves no meta file behind.
            Assert.False(File.Exists(Path.Combine(req.SaveDir, "big.bin.part.meta")));
        }

        /// <summary>Serves data with ranges on this machine; status(Range header), when not 0, is sent instead with a text body.</summary>
        static string ServeBytes(byte[] data, Func<string, int> status)
        {
            // Stand.FreePort gives a loopback port that was free a moment ago; the listener
            // answers only requests under this prefix.
            string url = "http://127.0.0.1:" + Stand.FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // A single background thread answers requests one at a time for as long as the process
            // lives. Being a background thread, it doesn't keep the process alive, and the
            // listener is never stopped.
            new Thread(delegate()
            {
                while (true)
                {
                    HttpListenerContext c = listener.GetContext();
                    // The try covers one request. Any exception, such as a client that closed its
                    // connection mid-write, is swallowed so the loop goes on serving.
                    try
                    {
                        // A request without a Range header reaches status as an empty string.
                        string range = c.Request.Headers["Range"] ?? "";
                        int error = status(range);
                        // The text body is used only for error replies; a successful reply
                        // replaces it below.
                        byte[] body = System.Text.Encoding.UTF8.GetBytes("服务暂不可用");
                        c.Response.ContentType = "text/plain";
                        if (error != 0) c.Response.StatusCode = error;
                        else
                        {
                            // Only the first range in the header is read. For data of 1572864
                            // bytes, "bytes=1000-" gives start 1000 and end 1572863, and any
                            // larger end is clamped to 1572863. With no match, the whole body is
                            // sent with status 200.
                            Match m = Regex.Match(range, @"bytes=(\d+)-(\d*)");
                            int start = m.Success ? int.Parse(m.Groups[1].Value) : 0;
                            int end = m.Success && m.Groups[2].Length > 0 ? Math.Min(int.Parse(m.Groups[2].Value), data.Length - 1) : data.Length - 1;
                            c.Response.StatusCode = m.Success ? 206 : 200;
                            c.Response.ContentType = "application/octet-stream";
                            if (m.Success) c.Response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + data.Length);
                            body = data.Skip(start).Take(end - start + 1).ToArray();
                        }
                        c.Response.ContentLength64 = body.Length;
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        [Fact]
        public void An_error_status_fails_the_download_and_a_segment_error_keeps_the_progress()
        {
            // Cleared directly on Http because these requests must reach ServeBytes's own URL
            // without the prefix rewrite.
            Http.ApiHost = "";  // other tests leave it pointing at the stand-in
            byte[] want = File.ReadAllBytes(Path.Combine(Stand.Share, "big.bin"));
            DownloadRequest req = new DownloadRequest();
            // Every request gets 404, so the download must fail and no final file may be created.
            req.Url = ServeBytes(want, delegate { return 404; }) + "big.bin";
            req.SaveDir = Stand.NewDir();
            req.FileName = "big.bin";
            Assert.Throws<ShareException>(delegate { Downloader.Download(req, null, new DownloadJob()); });
            Assert.False(File.Exists(Path.Combine(req.SaveDir, "big.bin")));

            // Past the first segment the server is busy for a while: the run fails and keeps .part and .meta.
            bool busy = true;
            // The delegate captures busy, so setting it to false later changes what the same
            // server answers. While it is true, every request whose Range doesn't start with
            // "bytes=0-" gets 503, including one with no Range header.
            req.Url = ServeBytes(want, delegate(string range) { return busy && !range.StartsWith("bytes=0-") ? 503 : 0; }) + "big.bin";
            // Four connections split the file, so only the first segment's range starts at 0.
            req.Connections = 4;
            Assert.Contains("HTTP 503", Assert.Throws<ShareException>(delegate { Downloader.Download(req, null, new DownloadJob()); }).Message);
            Assert.True(File.Exists(Path.Combine(req.SaveDir, "big.bin.part.meta")));
            busy = false;
            // The third run reuses the same SaveDir, so it starts from the .part and .meta the
            // failed run kept and must still yield the exact bytes.
            Assert.Equal(want, File.ReadAllBytes(Downloader.Download(req, null, new DownloadJob())));
        }

        [Fact]
        public void Planner_expands_folders_once_and_stops_when_cancelled()
        {
            IShareApi api = Open(Stand.Link("Q"), Stand.Code);
            List<FileItem> root = api.List("0");
            List<string> dirs;
            // Passing root[0] twice checks that a folder is expanded only once; dirs comes back
            // parents first.
            List<DownloadEntry> plan = DownloadPlanner.Collect(api, new[] { root[0], root[0], root[1] }, "", null, null, out dirs);
            Assert.Equal(new[] { "docs", Path.Combine("docs", "sub") }, dirs);
            // RelDir uses the platform separator from Path.Combine while the test joins with "/".
            // A root-level file has an empty RelDir, hence "/big.bin". The asserted order puts the
            // deepest folder's file first.
            Assert.Equal(new[] { Path.Combine("docs", "sub") + "/mid.dat", "docs/readme.txt", "/big.bin" },
                plan.ConvertAll(delegate(DownloadEntry e) { return e.RelDir + "/" + e.File.Name; }));
            // A cancel callback that always returns true stops collection with
            // OperationCanceledException.
            Assert.Throws<OperationCanceledException>(delegate { DownloadPlanner.Collect(api, root, "", delegate { return true; }, null, out dirs); });
        }
    }
}
