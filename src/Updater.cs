/*
 * Checks a web folder for a newer build of the program, downloads and verifies the package, and
 * swaps the running executable for it. Check tries the manifest names in order and stops at the
 * first one that parses. Only when none parses does it scan the folder page's href links for
 * versioned zip or exe names. Both paths keep only links on the base host or one of its
 * subdomains, over the same scheme, and return an UpdateInfo only when its version is higher than
 * AppInfo.Version. DownloadAndStage takes that UpdateInfo, works in a freshly cleared temp folder,
 * and returns a checked exe path. ApplyAndRestart moves that exe into place, and CleanupOld
 * deletes the leftover backup on the next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;

namespace YunXLite
{
    /// <summary>检测到的新版本信息。</summary>
    public sealed class UpdateInfo
    {
        /// <summary>
        /// Holds the dotted digits taken from the manifest or the file name, such as "1.4.7". Every
        /// field starts as an empty string rather than null, so callers can test Length.
        /// </summary>
        public string Version = "";
        /// <summary>
        /// This is an absolute download address. The parsers have already checked it against the
        /// base host, and DownloadAndStage checks it again.
        /// </summary>
        public string FileUrl = "";
        /// <summary>
        /// This is the normalized folder address with a trailing slash. When it is empty,
        /// DownloadAndStage falls back to a built-in default folder.
        /// </summary>
        public string BaseUrl = "";
        /// <summary>
        /// Hex digest that is trimmed and compared without regard to case. When it is empty, the
        /// hash check is skipped, and listing results never set it.
        /// </summary>
        public string Sha256 = "";
        /// <summary>
        /// Only the manifest's notes key fills this field.
        /// </summary>
        public string Notes = "";
    }

    /// <summary>
    /// 在线更新：检查服务器上是否有更新，下载并校验更新包，然后替换自身重启。
    /// 检查方式（按顺序尝试）：
    ///   1. 读取 update.txt 清单文件（推荐，纯静态服务器可用）
    ///      格式：第一行版本号，第二行更新包文件名/地址，第三行可选 SHA256
    ///      也支持 key=value 格式，例如：
    ///      version=1.4.7
    ///      file=YunX-Lite-1.4.7-win64.zip
    ///      sha256=可选的校验和
    ///      notes=更新说明
    ///   2. 抓取本页 HTML，在文件名里识别 YunX-Lite-*.zip / YunX-Lite-1.4.7.exe
    /// 只允许更新地址所在站点或其子域名提供的下载链接。
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// TryGetText and DownloadFile send this value on every request.
        /// </summary>
        private const string UserAgent = "YunX-Lite-Updater";

        /// <summary>检查更新。失败时 error 描述原因；无更新返回 null。</summary>
        public static UpdateInfo Check(string baseUrl, out string error)
        {
            error = null;
            Uri baseUri;
            // NormalizeBase throws on an empty, malformed or non-http(s) address, and any such
            // exception becomes the invalid-address message.
            try { baseUri = NormalizeBase(baseUrl); }
            catch { error = "更新地址无效"; return null; }

            string manifestError = null;
            foreach (string name in ManifestNames)
            {
                int status;
                string text = TryGetText(new Uri(baseUri, name).ToString(), out status);
                if (text == null)
                {
                    // A status of -1 means no HTTP response came back at all. This ends the check
                    // at once without trying the folder page. Any real non-200 status just moves
                    // on to the next manifest name.
                    if (status == -1) { error = "无法连接更新服务器"; return null; }
                    continue;
                }
                var info = ParseManifest(text, baseUri);
                // A manifest that cannot be parsed, or that points off-site, is only remembered as
                // a format error, and the search goes on.
                if (info == null) { manifestError = "更新清单格式不正确"; continue; }
                error = null;
                // The first manifest that parses decides the result. An equal or lower version
                // returns null with no error, which means the program is up to date, even if a
                // later manifest name would list something newer.
                return CompareVersions(info.Version, AppInfo.Version) > 0 ? info : null;
            }

            // 没有清单文件：抓取目录页面解析文件名
            int dirStatus;
            // The folder page is fetched only when no manifest parsed.
            string html = TryGetText(baseUri.ToString(), out dirStatus);
            if (html != null)
            {
                var info = ParseListing(html, baseUri);
                error = null;
                return info;  // null = 已是最新版本
            }
            // A remembered manifest format error takes priority over the folder page's own failure
            // status.
            if (manifestError != null) { error = manifestError; return null; }
            // 403/404 目录列出禁止或不存在
            error = dirStatus == 403 ? "更新目录禁止列出，且未找到 update.txt" : "未找到 update.txt 或可用安装包";
            return null;
        }

        /// <summary>比较版本号 a 与 b：大于返回 1，等于 0，小于 -1。</summary>
        public static int CompareVersions(string a, string b)
        {
            // Both strings are reduced to four integer parts, so "1.4" and "1.4.0" compare as
            // equal, and text with no digits counts as 0.0.0.0. For example, "v1.10" against "1.9"
            // becomes [1,10,0,0] against [1,9,0,0] and returns 1.
            return CompareParts(ParseParts(a), ParseParts(b));
        }

        /// <summary>下载更新包并校对。progress(百分比, 已下载, 总大小)。</summary>
        public static string DownloadAndStage(UpdateInfo info, Action<int, long, long> progress)
        {
            // Every failure the user should see is raised as ShareException.
            if (info == null) throw new ShareException("没有更新信息");
            Uri baseUri;
            // The host check below is made against this base, whether it comes from the info or
            // from the fallback.
            try { baseUri = NormalizeBase(string.IsNullOrEmpty(info.BaseUrl) ? "https://www.updates.example/gx/YunX-Lite" : info.BaseUrl); }
            catch { throw new ShareException("更新地址无效"); }
            Uri fileUri;
            // The file address must be absolute and on an allowed host. It is checked here as well
            // because UpdateInfo's fields are public and can be set by anyone.
            if (!Uri.TryCreate(info.FileUrl, UriKind.Absolute, out fileUri) || !IsAllowedHost(baseUri, fileUri))
                throw new ShareException("更新包地址无效或不是本站地址");
            // The extension is taken from the path alone, so a query string does not affect it:
            // ".../pkg.ZIP?x=1" gives ".zip".
            string ext = Path.GetExtension(fileUri.AbsolutePath).ToLowerInvariant();
            if (ext != ".zip" && ext != ".exe") throw new ShareException("不支持的更新包格式（只支持 zip / exe）");

            string tempRoot = Path.Combine(Path.GetTempPath(), "YunX-Lite-update");
            // A failed delete of the old temp folder is ignored. CreateDirectory then succeeds on
            // the existing folder, and FileMode.Create in DownloadFile overwrites the package
            // file.
            try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); } catch { }
            Directory.CreateDirectory(tempRoot);
            string downloaded = Path.Combine(tempRoot, ext == ".exe" ? "package.exe" : "package.zip");
            DownloadFile(fileUri, baseUri, downloaded, progress);

            // Listing-derived info never carries a hash, so for it this step is always skipped.
            if (!string.IsNullOrEmpty(info.Sha256))
            {
                string actual = Sha256File(downloaded);
                if (!string.Equals(actual, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new ShareException("更新包校验失败（SHA256 不一致）");
            }

            // For a zip, the largest suitable exe inside it is extracted to new.exe in the same
            // temp folder.
            string exePath = ext == ".exe" ? downloaded : ExtractExe(downloaded, tempRoot);
            ValidateExe(exePath);
            try
            {
                string ver = FileVersionInfo.GetVersionInfo(exePath).FileVersion;
                // 防止回滚到低版本
                if (CompareParts(ParseParts(ver), ParseParts(AppInfo.Version)) <= 0 &&
                    CompareParts(ParseParts(ver), new int[4]) > 0)
                    throw new ShareException("更新包版本不高于当前版本（" + ver + "）");
            }
            catch (ShareException) { throw; }
            catch { }
            return exePath;
        }

        /// <summary>关闭当前程序，替换为新版本并重新启动。</summary>
        public static void ApplyAndRestart(string newExePath)
        {
            string current = Application.ExecutablePath;
            if (string.IsNullOrEmpty(current) || !File.Exists(current))
                throw new ShareException("无法定位当前程序文件");
            if (!File.Exists(newExePath)) throw new ShareException("更新文件不存在");

            // The running exe is moved aside to a .old name, and the new build is copied to the
            // original path, so the restart launches the same path.
            string oldBak = current + ".old";
            try { if (File.Exists(oldBak)) File.Delete(oldBak); }
            catch { oldBak = current + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".old"; }

            // renamed records whether the original was moved, so the rollback only touches the
            // backup when the backup exists.
            bool renamed = false;
            try
            {
                File.Move(current, oldBak);
                renamed = true;
                File.Copy(newExePath, current, true);
            }
            catch (Exception ex)
            {
                if (renamed)
                {
                    // If nothing sits at the original path, the backup is moved back there. If a
                    // file already exists at that path, the backup is deleted instead.
                    try { if (!File.Exists(current)) File.Move(oldBak, current); else File.Delete(oldBak); } catch { }
                }
                throw new ShareException("无法替换程序文件（目录可能没有写入权限）：" + ex.Message, ex);
            }

            try
            {
                // The new exe is started through the shell from its own folder. This method does
                // not end the current process; that is left to the caller.
                Process.Start(new ProcessStartInfo(current)
                {
                    WorkingDirectory = Path.GetDirectoryName(current),
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // 新版本启动失败，恢复旧版本
                try { if (File.Exists(current)) File.Delete(current); if (File.Exists(oldBak)) File.Move(oldBak, current); } catch { }
                // Before this throw, the new file is removed and the backup is moved back to the
                // original path.
                throw new ShareException("新版本启动失败：" + ex.Message, ex);
            }
        }

        /// <summary>在新版本启动时调用：删除上一轮遗留的 .old 备份文件。</summary>
        public static void CleanupOld()
        {
            // Up to 20 passes run 500 ms apart, about 10 seconds in all, so a backup that is still
            // locked while the old instance exits gets further chances to be deleted.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                bool pending = false;
                try
                {
                    string self = Application.ExecutablePath;
                    string dir = Path.GetDirectoryName(self);
                    // The pattern is the exe's own file name plus "*.old". It matches both
                    // "app.exe.old" and the random-suffix backup names.
                    foreach (var f in Directory.GetFiles(dir, Path.GetFileName(self) + "*.old"))
                    {
                        try { File.Delete(f); } catch { pending = true; }
                    }
                }
                catch { pending = true; }
                // The method returns as soon as a pass deletes every match or finds none.
                if (!pending) return;
                Thread.Sleep(500);
            }
        }

        // ---------------- 内部实现 ----------------

        private static readonly string[] ManifestNames = { "update.txt", "version.txt", "latest.txt" };

        /// <summary>
        /// The regex captures only quoted href values, in single or double quotes; unquoted
        /// attributes are not seen.
        /// </summary>
        private static readonly Regex HrefRegex = new Regex("href\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The regex matches two to four dot-separated digit groups, and the first match in the
        /// text wins. In "Tool-1.4.7-win64.zip" it finds "1.4.7"; the "64" alone has no dot and
        /// does not match.
        /// </summary>
        private static readonly Regex VersionRegex = new Regex(@"\d+(?:\.\d+){1,3}", RegexOptions.Compiled);

        private static Uri NormalizeBase(string baseUrl)
        {
            string b = (baseUrl ?? "").Trim();
            if (b.Length == 0) throw new UriFormatException();
            if (!b.EndsWith("/", StringComparison.Ordinal)) b += "/";
            var u = new Uri(b);
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) throw new UriFormatException();
            return u;
        }

        /// <summary>本站或子域名，同时与更新目录同协议。</summary>
        private static bool IsAllowedHost(Uri baseUri, Uri target)
        {
            if (target == null) return false;
            // The same scheme is required, so an https base never accepts an http link.
            if (target.Scheme != baseUri.Scheme) return false;
            if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps) return false;
            string baseHost = baseUri.Host.ToLowerInvariant();
            if (baseHost.StartsWith("www.", StringComparison.Ordinal)) baseHost = baseHost.Substring(4);
            string host = target.Host.ToLowerInvariant();
            return host == baseHost || host.EndsWith("." + baseHost, StringComparison.Ordinal);
        }

        private static string TryGetText(string url, out int status)
        {
            // -1 stands for "no HTTP response": a connection failure, a timeout, or any other
            // exception below.
            status = -1;
            HttpWebRequest req = null;
            HttpWebResponse resp = null;
            try
            {
                req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = UserAgent;
                req.Timeout = 10000;
                req.ReadWriteTimeout = 15000;
                req.AllowAutoRedirect = true;
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // GetResponse throws a WebException for 4xx and 5xx responses. The response inside
                // it still carries the status, which lets Check tell 403 apart from other
                // failures.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException wex) { resp = wex.Response as HttpWebResponse; if (resp == null) { status = -1; return null; } }
                status = (int)resp.StatusCode;
                // Redirects have already been followed, so this is the final status, and only 200
                // yields text.
                if (status != 200) return null;
                using (Stream s = resp.GetResponseStream())
                {
                    if (s == null) return null;
                    // The body is decoded as UTF-8, and a byte order mark in the stream overrides
                    // that.
                    using (var reader = new StreamReader(s, Encoding.UTF8, true))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch { status = -1; return null; }
            finally { if (resp != null) { try { resp.Close(); } catch { } } }
        }

        /// <summary>
        /// Collects manifest lines: key=value pairs go into Map, and all other lines go into Plain
        /// in order.
        /// </summary>
        private sealed class Kv
        {
            /// <summary>
            /// Keys ignore case, and a later line with the same key overwrites an earlier one.
            /// </summary>
            public readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Plain is read by position: index 0 is the version, 1 the file, and 2 the hash.
            /// </summary>
            public readonly List<string> Plain = new List<string>();
            public string Get(string key)
            {
                string v;
                // A missing key returns an empty string, so callers test Length instead of
                // checking for null.
                return Map.TryGetValue(key, out v) ? v : "";
            }
        }

        private static UpdateInfo ParseManifest(string text, Uri baseUri)
        {
            var kv = new Kv();
            // Line endings are normalized first, so CRLF, CR and LF files all split the same way.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Blank lines and lines starting with # or ; are skipped before counting, so they
                // never shift the positions in Plain.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith(";", StringComparison.Ordinal)) continue;
                int eq = line.IndexOf('=');
                // With eq > 0, a line that starts with '=' has no key and goes to Plain instead.
                if (eq > 0)
                {
                    string k = line.Substring(0, eq).Trim();
                    string v = line.Substring(eq + 1).Trim();
                    if (k.Length > 0) kv.Map[k] = v;
                }
                else kv.Plain.Add(line);
            }
            string version = kv.Get("version");
            if (version.Length == 0 && kv.Plain.Count > 0) version = kv.Plain[0];
            // The version key wins over the first plain line. Only the digits are kept, so "v1.4.7
            // beta" becomes "1.4.7", and a line with no version makes the whole manifest invalid.
            string ver = ExtractVersion(version);
            if (ver.Length == 0) return null;
            string file = kv.Get("file");
            // The file, package and url keys are tried in that order.
            if (file.Length == 0) file = kv.Get("package");
            if (file.Length == 0) file = kv.Get("url");
            if (file.Length == 0 && kv.Plain.Count > 1)
            {
                string p = kv.Plain[1];
                // The second plain line is used as the file only if it looks like an http(s)
                // address or mentions .zip or .exe; otherwise it is ignored.
                if (p.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || p.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    p.IndexOf(".zip", StringComparison.OrdinalIgnoreCase) >= 0 || p.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) >= 0) file = p;
            }
            // With no file given, the name is built from the version, so 1.4.7 becomes
            // "YunX-Lite-1.4.7-win64.zip" in the base folder.
            if (file.Length == 0) file = "YunX-Lite-" + ver + "-win64.zip";
            string sha = kv.Get("sha256").Replace(" ", "");
            // The positional hash is taken only when it is exactly 64 hex characters. A sha256 key
            // has its spaces removed but its format is not checked.
            if (sha.Length == 0 && kv.Plain.Count > 2 && Regex.IsMatch(kv.Plain[2], "^[0-9a-fA-F]{64}$")) sha = kv.Plain[2];

            string resolved;
            // A malformed relative path makes ResolveUrl throw, and that failure is treated as a
            // bad manifest.
            try { resolved = ResolveUrl(baseUri, file); } catch { return null; }
            Uri fileUri;
            if (!Uri.TryCreate(resolved, UriKind.Absolute, out fileUri)) return null;
            // An off-site file also returns null, which Check then reports as a format error.
            if (!IsAllowedHost(baseUri, fileUri)) return null;
            return new UpdateInfo { Version = ver, FileUrl = fileUri.ToString(), BaseUrl = baseUri.ToString(), Sha256 = sha, Notes = kv.Get("notes") };
        }

        private static UpdateInfo ParseListing(string html, Uri baseUri)
        {
            // The best candidate and its parsed parts are kept together, so each later link needs
            // only one comparison.
            UpdateInfo best = null;
            int[] bestParts = null;
            foreach (Match m in HrefRegex.Matches(html))
            {
                string raw = m.Groups[1].Value.Trim();
                // Bare fragments and javascript: links are skipped.
                if (raw.Length == 0 || raw[0] == '#' || raw.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) continue;
                string path = raw;
                // Query and fragment are cut only for the extension test and the file name. The
                // raw value, query included, is what gets resolved and downloaded.
                int q = path.IndexOfAny(new[] { '?', '#' });
                if (q >= 0) path = path.Substring(0, q);
                string lower = path.ToLowerInvariant();
                if (!lower.EndsWith(".zip", StringComparison.Ordinal) && !lower.EndsWith(".exe", StringComparison.Ordinal)) continue;
                string segment = path.Substring(path.LastIndexOf('/') + 1);
                // The name is unescaped, so "1%2E4%2E7" reads as "1.4.7". If decoding fails, the
                // raw segment is kept.
                try { segment = Uri.UnescapeDataString(segment); } catch { }
                Match vm = VersionRegex.Match(segment);
                if (!vm.Success) continue;
                Uri target;
                if (!Uri.TryCreate(baseUri, raw, out target)) continue;
                if (!IsAllowedHost(baseUri, target)) continue;
                int[] parts = ParseParts(vm.Value);
                // The test is strictly greater, so among equal versions the first link in page
                // order is kept.
                if (best == null || CompareParts(parts, bestParts) > 0)
                {
                    best = new UpdateInfo { Version = vm.Value, FileUrl = target.ToString(), BaseUrl = baseUri.ToString() };
                    bestParts = parts;
                }
            }
            // Even the best listing entry is returned only when it is newer than the running
            // version.
            return best != null && CompareVersions(best.Version, AppInfo.Version) > 0 ? best : null;
        }

        /// <summary>把清单里写的文件名/相对路径变成可下载地址。</summary>
        private static string ResolveUrl(Uri baseUri, string file)
        {
            Uri abs;
            // An address that is already absolute is kept; anything else is resolved against the
            // base folder.
            if (Uri.TryCreate(file, UriKind.Absolute, out abs)) return abs.ToString();
            return new Uri(baseUri, file).ToString();
        }

        private static string ExtractVersion(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            Match m = VersionRegex.Match(s);
            return m.Success ? m.Value : "";
        }

        private static int[] ParseParts(string s)
        {
            // There are always four slots, and missing parts stay 0, so "2.1" becomes [2,1,0,0].
            var parts = new int[4];
            string v = ExtractVersion(s);
            if (v.Length == 0) return parts;
            string[] arr = v.Split('.');
            for (int i = 0; i < parts.Length && i < arr.Length; i++)
            {
                int n;
                // A group too large for int fails TryParse, and its slot stays 0.
                if (int.TryParse(arr[i], out n) && n >= 0) parts[i] = n;
            }
            return parts;
        }

        private static int CompareParts(int[] a, int[] b)
        {
            // The first part that differs decides the result; arrays shorter than four are padded
            // with zeros.
            for (int i = 0; i < 4; i++)
            {
                int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        private static void DownloadFile(Uri fileUri, Uri baseUri, string path, Action<int, long, long> progress)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(fileUri);
            req.UserAgent = UserAgent;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.AllowAutoRedirect = true;
            // Decompression is turned off, so the bytes written are exactly those the server sent.
            // The length and hash checks rely on that.
            req.AutomaticDecompression = DecompressionMethods.None;
            HttpWebResponse resp = null;
            try
            {
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException wex) { resp = wex.Response as HttpWebResponse; if (resp == null) throw new ShareException("更新包下载失败：" + wex.Message, wex); }
                // 最终下载地址必须仍是本站
                if (!IsAllowedHost(baseUri, resp.ResponseUri))
                    throw new ShareException("更新包跳转到了非本站地址，已阻止");
                int code = (int)resp.StatusCode;
                if (code != 200) throw new ShareException("更新包下载失败：HTTP " + code);
                string ct = resp.ContentType == null ? "" : resp.ContentType.ToLowerInvariant();
                // An HTML or JSON body, such as an error or login page, is refused before anything
                // is written.
                if (ct.IndexOf("text/html", StringComparison.Ordinal) >= 0 || ct.IndexOf("application/json", StringComparison.Ordinal) >= 0)
                    throw new ShareException("更新地址返回的是网页而不是安装包");
                long total = resp.ContentLength;
                // ContentLength is -1 when the server does not send it. Only a declared size above
                // 100 MB is refused here.
                if (total > 100L * 1024 * 1024) throw new ShareException("更新包超过 100MB，已停止");
                using (Stream input = resp.GetResponseStream())
                {
                    if (input == null) throw new ShareException("更新包响应为空");
                    using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[64 * 1024];
                        long downloaded = 0;
                        // Starting at -2 makes the first callback fire even when the size is
                        // unknown. In that case percent is -1 and is reported once, because later
                        // chunks repeat the same value.
                        int lastPercent = -2;
                        while (true)
                        {
                            int n = input.Read(buffer, 0, buffer.Length);
                            if (n <= 0) break;
                            output.Write(buffer, 0, n);
                            downloaded += n;
                            // For example, 30 MB read of a declared 60 MB gives 50.
                            int percent = total > 0 ? (int)(downloaded * 100 / total) : -1;
                            // The cap applies if the server sends more than it declared.
                            if (percent > 100) percent = 100;
                            if (progress != null && percent != lastPercent)
                            {
                                lastPercent = percent;
                                progress(percent, downloaded, total);
                            }
                        }
                        // A body shorter than the declared length is an error. The final callback
                        // always reports 100, and uses the bytes read as the total when the size
                        // was unknown.
                        if (total > 0 && downloaded != total) throw new ShareException("更新包下载不完整");
                        if (progress != null) progress(100, downloaded, total > 0 ? total : downloaded);
                    }
                }
            }
            finally { if (resp != null) { try { resp.Close(); } catch { } } }
        }

        private static string ExtractExe(string zipPath, string tempRoot)
        {
            string chosen = null;
            long chosenLen = 0;
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // An empty Name marks a folder entry.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    if (!entry.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                    // Only the chosen entry is extracted, and always to the fixed name new.exe, so
                    // the entry's own path never decides where it lands.
                    if (entry.FullName.IndexOf("..", StringComparison.Ordinal) >= 0) continue;   // 防 zip-slip
                    // Empty entries and entries over 100 MB are passed over.
                    if (entry.Length <= 0 || entry.Length > 100L * 1024 * 1024) continue;
                    // The largest exe wins, and a tie keeps the earlier entry.
                    if (chosen == null || entry.Length > chosenLen)
                    {
                        chosen = entry.FullName;
                        chosenLen = entry.Length;
                    }
                }
                if (chosen == null) throw new ShareException("更新包里没有找到 exe");
                // GetEntry looks the entry up again by FullName, the same key that was saved while
                // scanning.
                var entryObj = archive.GetEntry(chosen);
                string dest = Path.Combine(tempRoot, "new.exe");
                entryObj.ExtractToFile(dest, true);
                return dest;
            }
        }

        private static void ValidateExe(string path)
        {
            var info = new FileInfo(path);
            // The file must exist and be at least 50 KB, so the two header bytes read below are
            // always there.
            if (!info.Exists || info.Length < 50 * 1024) throw new ShareException("更新文件无效（文件过小）");
            // MZ 头校验
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int a = fs.ReadByte(), b = fs.ReadByte();
                if (a != 'M' || b != 'Z') throw new ShareException("更新文件不是有效的 Windows 程序");
            }
        }

        private static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(64);
                // The digest is written as lowercase hex, 64 characters; DownloadAndStage compares
                // it without regard to case.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
