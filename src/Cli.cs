/*
 * Runs the command-line mode. It parses switches and bare arguments, loads the saved
 * configuration, and then does one of two things: it checks each platform's stored credential, or
 * it resolves a share link. Resolving initialises the platform API with the extraction code and
 * walks the share's folders, collecting matching files into a list. It then either prints one
 * direct link or downloads the picked files one after another. Every message goes to the console
 * and is appended to a log file beside the executable, which Run empties at start. Exit codes are
 * 0 for success, 1 for a runtime or download failure, and 2 for bad usage.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace YunXLite
{
    /// <summary>
    /// 命令行模式（--cli）：解析 → 列目录 → 可选下载。
    /// </summary>
    internal static class Cli
    {
        /// <summary>
        /// Path of the log file, assigned at the start of Run before anything is logged.
        /// </summary>
        private static string logPath;

        /// <summary>入口（--cli）。</summary>
        public static int Run(string[] args)
        {
            logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cli.log");
            // Truncates the log so it holds only this run; a write failure is ignored, and later
            // appends are attempted and ignored the same way.
            try { File.WriteAllText(logPath, "", System.Text.Encoding.UTF8); } catch { }
            try
            {
                string link = null, pwd = null, outDir = null, nameFilter = null;
                bool download = false, checkCfg = false, recursive = false, printUrl = false;
                int threads = 0;
                // Starts at index 1 because args[0] is the switch that selected this mode. Options
                // that take a value consume the next argument with ++i only when one exists. A
                // trailing "--out" with no value falls through to the unknown-option check and
                // returns 2, while a trailing "-o" is taken as a bare argument.
                for (int i = 1; i < args.Length; i++)
                {
                    string a = args[i];
                    if (a == "--download" || a == "-d") { download = true; continue; }
                    if (a == "--check") { checkCfg = true; continue; }
                    if (a == "--recursive" || a == "-r") { recursive = true; continue; }
                    if (a == "--url") { printUrl = true; continue; }
                    if ((a == "--out" || a == "-o") && i + 1 < args.Length) { outDir = args[++i]; continue; }
                    if (a == "--pwd" && i + 1 < args.Length) { pwd = args[++i]; continue; }
                    if (a == "--name" && i + 1 < args.Length) { nameFilter = args[++i]; continue; }
                    if (a == "--threads" && i + 1 < args.Length)
                    {
                        int t;
                        // Rejects non-integers and values outside 1..1024 with exit code 2;
                        // threads stays 0 when the option is absent, which is the marker the
                        // fallback to the configured count relies on.
                        if (!int.TryParse(args[++i], out t) || t < 1 || t > 1024) { Log("--threads 需要 1~1024 的整数"); return 2; }
                        threads = t;
                        continue;
                    }
                    if (a.StartsWith("--")) { Log("未知参数：" + a); return 2; }
                    // The first bare argument is the share link and the second is the extraction
                    // code unless --pwd already set it; any further bare arguments are ignored.
                    if (link == null) link = a;
                    else if (pwd == null) pwd = a;
                }

                // 加载配置
                AppConfig cfg = AppConfig.Load();

                // Handled before the link check, so --check works without a link and ignores every
                // other option.
                if (checkCfg) return CheckConfig(cfg);

                if (link == null)
                {
                    Log("用法：");
                    Log("  游客之家网盘提速工具.exe --cli <分享链接> [提取码] [--recursive] [--name 文件名关键词]");
                    Log("                [--download] [--out 目录] [--url] [--threads 1~1024]");
                    Log("  游客之家网盘提速工具.exe --cli --check");
                    return 2;
                }

                // For example, --threads 8 passes 8; without the option threads is 0 and
                // cfg.DownloadThreads is used.
                return Resolve(cfg, link, pwd, download, outDir, recursive, printUrl, nameFilter, threads > 0 ? threads : cfg.DownloadThreads);
            }
            catch (Exception ex)
            {
                // Errors from config loading or Resolve end here with exit code 1, logging the
                // message and one level of inner cause.
                Log("ERROR: " + ex.Message);
                if (ex.InnerException != null) Log("  原因：" + ex.InnerException.Message);
                return 1;
            }
        }

        /// <summary>
        /// Writes to the console first, then appends the line with CRLF to the log; a failed append
        /// is swallowed so log file problems do not stop the run.
        /// </summary>
        private static void Log(string s)
        {
            Console.WriteLine(s);
            try { File.AppendAllText(logPath, s + "\r\n", System.Text.Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// Verifies each of the three credentials only when it is non-empty. A verification
        /// exception is logged as that platform's failure and the next one is still checked. The
        /// method returns 0 whatever the results.
        /// </summary>
        private static int CheckConfig(AppConfig cfg)
        {
            Log(AppInfo.Name + " v" + AppInfo.Version + " 检查");
            Log("程序目录：" + AppDomain.CurrentDomain.BaseDirectory);
            Log("保存目录：" + cfg.SaveDir);
            Log("");
            if (cfg.BaiduCookie.Length > 0)
            {
                try { Log("百度：OK（" + BaiduApi.VerifyCookie(cfg.BaiduCookie) + "）"); }
                catch (Exception e) { Log("百度：失败 - " + e.Message); }
            }
            else Log("百度：未配置 Cookie");

            if (cfg.QuarkCookie.Length > 0)
            {
                try { Log("夸克：OK（" + QuarkApi.VerifyCookie(cfg.QuarkCookie) + "）"); }
                catch (Exception e) { Log("夸克：失败 - " + e.Message); }
            }
            else Log("夸克：未配置 Cookie");

            if (cfg.Pan123Token.Length > 0)
            {
                try { Log("123：OK（" + Pan123Api.VerifyToken(cfg.Pan123Token, cfg.LoginUuid) + "）"); }
                catch (Exception e) { Log("123：失败 - " + e.Message); }
            }
            else Log("123：未配置登录令牌");

            Log("");
            Log("提示：此检查会访问网盘接口验证登录状态。");
            return 0;
        }

        /// <summary>
        /// Returns 2 for an unrecognised link, 1 when --url finds no file or any download fails,
        /// otherwise 0; exceptions from Init or listing propagate to Run.
        /// </summary>
        private static int Resolve(AppConfig cfg, string link, string pwd, bool download, string outDir, bool recursive, bool printUrl, string nameFilter, int threads)
        {
            ParsedLink pl = ShareLink.Parse(link, pwd);
            if (pl.Platform == PlatformType.Unknown) { Log("ERROR: 无法识别分享链接（支持百度 / 夸克 / 123 云盘）"); return 2; }
            Log("平台：" + Services.PlatformName(pl.Platform));
            Log("链接：" + pl.Raw);
            Log("提取码：" + (pl.Pwd.Length > 0 ? pl.Pwd : "(无)"));

            IShareApi api = Services.CreateApi(pl, cfg);
            // Init runs before Title, List and GetDownload are used on this api.
            api.Init(pl.Pwd);
            Log("标题：" + api.Title);

            string rootFid = Services.RootFid(pl.Platform);
            int count = 0;
            List<Pick> picked = new List<Pick>();
            // count includes every listed entry, files and folders, at all visited levels, while
            // picked receives only files that pass the name filter.
            ListDir(api, rootFid, 0, recursive, "", nameFilter, picked, ref count);
            Log("共 " + count + " 项" + (nameFilter != null ? "（匹配 " + picked.Count + " 个文件）" : ""));

            // --url takes precedence over --download: only the first picked file's link is printed
            // and nothing is saved.
            if (printUrl)
            {
                if (picked.Count == 0) { Log("ERROR: 没有可下载的文件"); return 1; }
                DownloadSource src = api.GetDownload(picked[0].Item);
                Log("直链（" + picked[0].Item.Name + "）：");
                Log(src.Url);
                api.CleanupAfterDownload();
                return 0;
            }

            if (!download) return 0;

            // A missing, blank or whitespace-only --out falls back to the configured save
            // directory.
            string saveDir = (outDir != null && outDir.Trim().Length > 0) ? outDir.Trim() : cfg.SaveDir;
            Directory.CreateDirectory(saveDir);
            Log("");
            Log("开始下载到 " + saveDir + (recursive ? "（含子目录）" : "（仅根目录）") + "，加速线程 " + threads);
            int ok = 0, fail = 0;
            foreach (Pick pk in picked)
            {
                FileItem f = pk.Item;
                string relDir = pk.RelDir;
                try
                {
                    DownloadSource src = api.GetDownload(f);

                    // 简易进度：每秒打印一次，避免刷屏
                    int lastLog = Environment.TickCount - 1000;
                    DownloadRequest dreq = new DownloadRequest();
                    dreq.Url = src.Url;
                    dreq.Headers = src.Headers;
                    // Files from subfolders keep their path relative to the share root under
                    // saveDir.
                    dreq.SaveDir = relDir.Length > 0 ? Path.Combine(saveDir, relDir) : saveDir;
                    dreq.FileName = f.Name;
                    dreq.ExpectedSize = f.Size;
                    dreq.Connections = threads;
                    // Download returns the saved file's path; the callback captures lastLog and f,
                    // so each file throttles its own progress lines.
                    string path = Downloader.Download(dreq, delegate(long recv, long total, double speed)
                    {
                        int now = Environment.TickCount;
                        if (now - lastLog < 1000) { return; }
                        lastLog = now;
                        Log("  " + f.Name + "  " + Percent(recv, total) + "  " + Fmt.Size(recv) + (total > 0L ? (" / " + Fmt.Size(total)) : "") + (speed > 0.0 ? ("  " + speed.ToString("0.0") + " MB/s") : ""));
                    }, new DownloadJob());
                    Log("OK: " + path);
                    ok++;
                }
                catch (Exception e)
                {
                    // A failing file is counted and the loop continues with the next one.
                    Log("FAIL: " + f.Name + " - " + e.Message);
                    fail++;
                }
                // Cleanup runs after every file, whether it succeeded or failed, and its own
                // errors are ignored.
                try { api.CleanupAfterDownload(); } catch { }
            }
            Log("");
            Log("完成：成功 " + ok + " 个，失败 " + fail + " 个");
            return fail > 0 ? 1 : 0;
        }

        /// <summary>
        /// Returns a right-aligned percentage capped at 100, or a placeholder when the total is
        /// unknown; for example, recv 512 and total 2048 give 25, shown as " 25%".
        /// </summary>
        private static string Percent(long recv, long total)
        {
            if (total <= 0) return "   --  ";
            long p = recv * 100 / total;
            if (p > 100) p = 100;
            return p.ToString().PadLeft(3) + "%";
        }

        /// <summary>递归列目录并收集匹配的文件。</summary>
        private static void ListDir(IShareApi api, string fid, int depth, bool recursive, string relDir, string nameFilter, List<Pick> picked, ref int count)
        {
            // Stops descending past depth 64 to bound recursion, logging that the level was
            // skipped.
            if (depth > 64) { Log("目录层级超过 64 层，已跳过"); return; }
            List<FileItem> list = api.List(fid);
            // Two spaces of indent per level in the printed tree.
            string indent = new string(' ', depth * 2);
            foreach (FileItem f in list)
            {
                count++;
                if (f.IsDir)
                {
                    Log(indent + "[DIR ] " + f.Name);
                    if (recursive)
                    {
                        // Extends relDir by the folder name so that picked files remember where to
                        // be saved.
                        ListDir(api, f.Fid, depth + 1, true, Downloader.CombineDir(relDir, f.Name), nameFilter, picked, ref count);
                    }
                }
                else
                {
                    Log(indent + "[FILE] " + f.Name + "  (" + Fmt.Size(f.Size) + ")");
                    // Case-insensitive substring match; a null filter accepts every file.
                    bool nameOk = nameFilter == null || f.Name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (nameOk && (depth == 0 || recursive))
                    {
                        picked.Add(new Pick(f, relDir));
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a picked file with its folder path relative to the share root, which is empty for
        /// root-level files.
        /// </summary>
        private sealed class Pick
        {
            public FileItem Item;
            public string RelDir = "";
            public Pick(FileItem item, string relDir) { Item = item; RelDir = relDir; }
        }
    }
}
