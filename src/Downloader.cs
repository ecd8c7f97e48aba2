/*
 * Downloads one URL into a save folder. Data goes to a ".part" file, which is renamed to the final
 * name only after the whole body has arrived. Download first hands off to Segmented when several
 * connections are requested or when a ".meta" file from an earlier segmented run exists. It
 * continues with a single GET only when Segmented reports fallback. The single-stream loop resumes
 * from the current .part length with a Range request and makes at most two attempts. Sanitize,
 * CombineDir and UniquePath build file-system-safe names and paths, and DownloadPlanner also uses
 * CombineDir for folder paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace YunXLite
{
    /// <summary>
    /// 单流 Range 下载（支持断点续传）：写入 .part，完成后重命名；
    /// 多连接且支持 Range 时改多线程（分段）。
    /// </summary>
    public static class Downloader
    {
        /// <summary>
        /// received and total are byte counts; mbPerSec is bytes per second divided by 1048576, and
        /// the final call of a stream passes 0.
        /// </summary>
        public delegate void ProgressHandler(long received, long total, double mbPerSec);

        public static string Download(DownloadRequest request, ProgressHandler onProgress, DownloadJob job)
        {
            if (String.IsNullOrEmpty(request.Url)) throw new ShareException("下载地址为空");
            string dir = request.SaveDir;
            if (String.IsNullOrEmpty(dir)) throw new ShareException("保存目录为空");
            Directory.CreateDirectory(dir);
            string name = Sanitize(request.FileName);
            if (name.Length == 0) name = "download.bin";
            // The final name is made unique first and the .part name is built from it. For
            // example, if "a.zip" already exists the data goes to "a (1).zip.part". An unfinished
            // .part is therefore picked up again only while its final name is still free.
            string finalPath = UniquePath(dir, name);
            string tmpPath = finalPath + ".part";

            // 仅在以下情况走分段管线：
            //   - Connections>1：探测 Range，支持则切多线程
            //   - 已有同名 .meta（上次残留）：恢复未完成分段
            // 其余情况直接走下方单流 GET，不先发 Range 探测。
            if (request.Connections > 1 || File.Exists(tmpPath + ".meta"))
            {
                bool fallback;
                // A leftover .meta sends even a one-connection request down the segmented path, so
                // its finished segments are reused. When fallback is set there is no segmented
                // result, and the single-stream loop below runs.
                string segmented = Segmented.TryDownload(request, finalPath, tmpPath, onProgress, job, out fallback);
                if (!fallback) return segmented;
                // 分段不支持：回落单流续传
            }
            int attempt = 0;
            while (true)
            {
                attempt++;
                long offset = 0;
                try
                {
                    // The resume offset is the current .part length; if it cannot be read, the
                    // download restarts from 0.
                    if (File.Exists(tmpPath)) offset = new FileInfo(tmpPath).Length;
                }
                catch { offset = 0; }

                HttpWebRequest req = Http.Create(request.Url, request.Headers, false);
                req.Method = "GET";
                // AddRange(offset) asks for everything from offset to the end; for example, a 3
                // MiB .part gives "bytes=3145728-".
                if (offset > 0) req.AddRange(offset);
                job.Attach(req);

                HttpWebResponse resp = null;
                try
                {
                    try
                    {
                        resp = (HttpWebResponse)req.GetResponse();
                    }
                    catch (WebException wx)
                    {
                        if (job.Cancelled) throw new OperationCanceledException("已取消");
                        // HTTP error statuses arrive as WebException. Their response is kept so
                        // the checks below can classify it, and only a missing response counts as
                        // a connection failure.
                        resp = wx.Response as HttpWebResponse;
                        if (resp == null) throw new ShareException("下载连接失败：" + wx.Message, wx);
                    }

                    int status = (int)resp.StatusCode;
                    // A 416 on a resume means offset is at or past the server's end. The .part is
                    // taken as complete when ExpectedSize is unknown or the .part is exactly that
                    // size. Otherwise it is discarded and, on the first attempt, downloaded again
                    // from 0.
                    if (status == 416 && offset > 0)
                    {
                        // 本地 .part 可能已完整
                        resp.Close();
                        if (request.ExpectedSize <= 0 || offset == request.ExpectedSize)
                        {
                            SafeDelete(finalPath);
                            File.Move(tmpPath, finalPath);
                            return finalPath;
                        }
                        offset = 0;
                        SafeDelete(tmpPath);
                        if (attempt < 2) continue;
                        throw new ShareException("下载失败：服务器拒绝续传（416）");
                    }

                    // This check comes before the status check, so a login or error page is
                    // reported as such instead of being saved as the file.
                    string ct = resp.ContentType == null ? "" : resp.ContentType.ToLowerInvariant();
                    if (ct.IndexOf("text/html", StringComparison.Ordinal) >= 0 ||
                        ct.IndexOf("application/json", StringComparison.Ordinal) >= 0)
                        throw new ShareException("服务器返回了网页/JSON 而不是文件（链接可能已失效或需要登录）");
                    if (status != 200 && status != 206) throw new ShareException("下载失败：HTTP " + status);

                    // A 200 answer to a Range request carries the whole body, so FileMode.Create
                    // truncates the .part and writing starts from the beginning.
                    if (status == 200 && offset > 0)
                    {
                        offset = 0; // 不支持续传，从头写
                    }

                    long contentLen = resp.ContentLength;
                    // With a known Content-Length, total is offset plus the remaining bytes; for
                    // example, 1000 bytes on disk plus 500 sent gives 1500. Otherwise the caller's
                    // ExpectedSize is used.
                    long total = contentLen >= 0 ? offset + contentLen : request.ExpectedSize;
                    FileMode mode = offset > 0 ? FileMode.Append : FileMode.Create;

                    using (resp)
                    {
                        Stream rs = resp.GetResponseStream();
                        if (rs == null) throw new ShareException("下载失败：响应为空");
                        using (FileStream fs = new FileStream(tmpPath, mode, FileAccess.Write))
                        {
                            byte[] buf = new byte[65536];
                            long received = offset;
                            Stopwatch sw = Stopwatch.StartNew();
                            long lastTick = sw.ElapsedTicks;
                            long lastBytes = received;
                            while (true)
                            {
                                if (job.Cancelled) throw new OperationCanceledException("已取消");
                                int n = rs.Read(buf, 0, buf.Length);
                                if (n <= 0) break;
                                fs.Write(buf, 0, n);
                                received += n;
                                long now = sw.ElapsedTicks;
                                // Progress is reported at most five times a second, and speed
                                // covers only the bytes since the previous report; for example, 2
                                // MiB in 0.25 s gives 8.
                                if (now - lastTick >= Stopwatch.Frequency / 5)
                                {
                                    double secs = (double)(now - lastTick) / Stopwatch.Frequency;
                                    double speed = 0;
                                    if (secs > 0) speed = (received - lastBytes) / secs / 1048576.0;
                                    if (onProgress != null) onProgress(received, total, speed);
                                    lastTick = now;
                                    lastBytes = received;
                                }
                            }
                            fs.Flush();
                            if (onProgress != null) onProgress(received, total, 0);
                        }
                    }

                    // Any file already at the final path is removed first, so File.Move does not
                    // fail on it.
                    SafeDelete(finalPath);
                    File.Move(tmpPath, finalPath);
                    return finalPath;
                }
                catch (OperationCanceledException) { throw; }
                catch (ShareException) { throw; }
                catch (Exception ex)
                {
                    if (job.Cancelled) throw new OperationCanceledException("已取消");
                    // Other errors keep the .part, so the second attempt resumes from its new
                    // length; ShareException and cancellation are never retried.
                    if (attempt < 2) continue; // 保留 part 与偏移，续传重试
                    throw new ShareException("下载中断：" + ex.Message, ex);
                }
                finally
                {
                    if (resp != null) { try { resp.Close(); } catch { } }
                }
            }
        }

        public static string Sanitize(string name)
        {
            // Returns "" for empty input, and callers replace "" with their own default.
            if (String.IsNullOrEmpty(name)) return "";
            StringBuilder sb = new StringBuilder(name.Length);
            char[] bad = Path.GetInvalidFileNameChars();
            foreach (char c in name)
            {
                bool invalid = false;
                foreach (char badChar in bad)
                    if (c == badChar) { invalid = true; break; }
                sb.Append(invalid ? '_' : c);
            }
            // Each invalid character becomes '_', then surrounding spaces and trailing dots are
            // removed; for example, on Windows " a:b. " becomes "a_b".
            string r = sb.ToString().Trim().TrimEnd('.');
            if (r.Length == 0) return "";
            // Long names are cut to 150 characters while keeping an extension of up to 20
            // characters. For example, a 200-character name ending in ".rar" keeps its first 146
            // characters plus ".rar". An extension longer than 20 characters is cut along with the
            // rest.
            if (r.Length > 150)
            {
                string ext = Path.GetExtension(r);
                if (ext.Length > 20) ext = "";
                r = r.Substring(0, 150 - ext.Length) + ext;
            }
            return r;
        }

        /// <summary>创建子目录路径（已清理非法字符）。</summary>
        public static string CombineDir(string parent, string name)
        {
            string safe = Sanitize(name);
            if (safe.Length == 0) safe = "_";
            if (String.IsNullOrEmpty(parent)) return safe;
            return Path.Combine(parent, safe);
        }

        public static string UniquePath(string dir, string name)
        {
            string p = Path.Combine(dir, name);
            if (!File.Exists(p)) return p;
            string baseName = Path.GetFileNameWithoutExtension(name);
            string ext = Path.GetExtension(name);
            // Tries "name (1).ext" up to "name (9999).ext"; if all of them exist, the original
            // path is returned.
            for (int i = 1; i < 10000; i++)
            {
                string cand = Path.Combine(dir, baseName + " (" + i + ")" + ext);
                if (!File.Exists(cand)) return cand;
            }
            return p;
        }

        internal static void SafeDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
        }
    }
}
