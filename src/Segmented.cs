/*
 * Splits one download into byte ranges that parallel threads fetch into a preallocated .part file,
 * then renames that file to the final path. TryDownload either restores the plan and per-segment
 * byte counts from a ".meta" file, or probes the server with a one-byte Range request and builds a
 * fresh plan. Worker threads fill their ranges and record progress in the shared done array. A
 * monitor thread sums that array for progress reports and saves it to .meta from time to time. The
 * first worker error is kept in firstError, and the other workers return once they see it. When
 * the server does not honor ranges, fallback is set and the caller downloads the file as a single
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace YunXLite
{
    internal static class Segmented
    {
        /// <summary>
        /// 尝试多线程分段下载。成功返回 finalPath；
        /// 服务器不支持 Range 或不值得分段时设 fallback=true（调用方回退单流）。
        /// 可续传：.meta 文件持久化分段进度，重试时按剩余未完成字节继续。
        /// </summary>
        public static string TryDownload(DownloadRequest req, string finalPath, string tmpPath,
            Downloader.ProgressHandler onProgress, DownloadJob job, out bool fallback)
        {
            fallback = false;
            string metaPath = tmpPath + ".meta";
            long total = 0;
            int count = 0;
            long[] starts = null, ends = null, done = null;
            // True when the plan and the done counts come from a matching .meta instead of a new
            // probe.
            bool resume = false;

            // 优先尝试从元数据恢复
            if (File.Exists(tmpPath) && File.Exists(metaPath))
            {
                // A .meta written for another URL or holding a broken plan is deleted, and a new
                // plan is built from a probe.
                if (TryReadMeta(metaPath, req.Url, out total, out count, out starts, out ends, out done))
                    resume = true;
                else
                    SafeDelete(metaPath);
            }
            else if (File.Exists(tmpPath))
            {
                // 历史的单流 .part 没有元数据，无法安全接着分段；回落单流续传
                fallback = true;
                return null;
            }

            if (!resume)
            {
                long probed;
                if (!Probe(req, job, out probed)) { fallback = true; return null; }
                // When the server reports a total length of 0, an empty file is written and no
                // worker is started.
                if (probed <= 0)
                {
                    SafeDelete(metaPath);
                    SafeDelete(tmpPath);
                    File.WriteAllBytes(tmpPath, new byte[0]);
                    MoveToFinal(tmpPath, finalPath);
                    return finalPath;
                }
                total = probed;
                int want = Math.Min(1024, Math.Max(2, req.Connections));
                // 每段至少 512KB，最多 1024 段
                count = (int)Math.Min(want, Math.Max(1, total / (512 * 1024)));
                if (count < 2) { fallback = true; return null; }
                BuildPlan(total, count, out starts, out ends);
                // count follows the plan actually built, which can have fewer segments than
                // requested.
                count = starts.Length; // 可能因舍入少于预期
                done = new long[count];
            }

            // 预分配文件（幂等：大小已对则不变）
            FileStream pre;
            try
            {
                // OpenOrCreate keeps the bytes already on disk. SetLength then fixes the file
                // size, so each worker can seek to its own range and write there.
                pre = new FileStream(tmpPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
            }
            catch (Exception ex)
            {
                throw new ShareException("无法写入临时文件：" + ex.Message, ex);
            }
            using (pre)
                pre.SetLength(total);

            // A one-element array lets the worker lambdas share the error slot and set it
            // atomically with Interlocked.CompareExchange.
            Exception[] firstError = new Exception[1];
            List<Seg> segs = new List<Seg>();
            for (int i = 0; i < count; i++)
            {
                Seg seg = new Seg();
                seg.Index = i; seg.Start = starts[i]; seg.End = ends[i];
                segs.Add(seg);
            }

            // 初始元数据（含已完成累计）
            WriteMeta(metaPath, req.Url, total, segs, done);

            bool finished = false;
            // Every 300 ms the monitor reports the summed done bytes and the speed since the last
            // tick. Every fourth tick, about 1.2 s, it rewrites .meta.
            Thread monitor = new Thread(delegate()
            {
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    long lastBytes = Sum(done);
                    double lastTick = 0;
                    int tickCount = 0;
                    while (!finished)
                    {
                        Thread.Sleep(300);
                        if (finished) break;
                        long now = Sum(done);
                        double nowTick = sw.ElapsedTicks;
                        double secs = (nowTick - lastTick) / Stopwatch.Frequency;
                        double speed = secs > 0 ? (now - lastBytes) / secs / 1048576.0 : 0;
                        lastBytes = now;
                        lastTick = nowTick;
                        if (onProgress != null) onProgress(now, total, speed);
                        tickCount++;
                        if (tickCount % 4 == 0) WriteMeta(metaPath, req.Url, total, segs, done);
                    }
                    if (onProgress != null) onProgress(Sum(done), total, 0);
                }
                catch { }
                return;
            });
            monitor.IsBackground = true;
            monitor.Start();

            Thread[] threads = new Thread[count];
            for (int i = 0; i < count; i++)
            {
                Seg s = segs[i];
                // Each worker gets a 256 KiB stack (262144 bytes), since up to 1024 threads can
                // run for one file.
                Thread th = new Thread(delegate()
                {
                    try
                    {
                        Worker(req, tmpPath, s, job, done, firstError);
                    }
                    catch (OperationCanceledException) { /* ignore */ }
                    catch (Exception ex)
                    {
                        // Only the first error that is not a cancellation is stored. AbortRequests
                        // is then called on the job, and the other workers also stop once they see
                        // firstError set.
                        if (job.Cancelled) return;
                        Interlocked.CompareExchange(ref firstError[0], ex, null);
                        job.AbortRequests();
                    }
                }, 262144);
                th.IsBackground = true;
                threads[i] = th;
                th.Start();
            }

            for (int i = 0; i < count; i++) threads[i].Join();
            // finished is set only after every worker has joined, so the monitor's last report
            // sees final counts; the wait for the monitor is limited to 1.5 s.
            finished = true;
            try { monitor.Join(1500); } catch { }

            bool allDone = true;
            for (int i = 0; i < count; i++)
            {
                // A segment is complete only when its done count equals its inclusive length, End
                // − Start + 1.
                if (Volatile.Read(ref done[i]) != (ends[i] - starts[i] + 1)) { allDone = false; break; }
            }
            // On cancellation, progress is saved first, so a later call can resume from .meta.
            if (job.Cancelled) { WriteMeta(metaPath, req.Url, total, segs, done); throw new OperationCanceledException("已取消"); }
            // When the server ignored Range, the partial data cannot be used. Both files are
            // removed and the caller restarts the download as one stream.
            if (!allDone && firstError[0] is NoRangeException)
            {
                SafeDelete(tmpPath);
                SafeDelete(metaPath);
                fallback = true;
                return null;
            }
            if (!allDone)
            {
                // Other failures keep .part and .meta, so the next call fetches only the
                // unfinished bytes.
                WriteMeta(metaPath, req.Url, total, segs, done);
                Exception ex = firstError[0];
                string msg = (ex == null) ? "分段未完成" : ex.Message;
                throw new ShareException("下载中断：" + msg, ex);
            }

            SafeDelete(metaPath);
            MoveToFinal(tmpPath, finalPath);
            return finalPath;
        }

        /// <summary>
        /// Keeps requesting the rest of one segment until its done count reaches the segment
        /// length. After a failed attempt it resumes from the bytes already written.
        /// </summary>
        private static void Worker(DownloadRequest req, string tmpPath, Seg s, DownloadJob job,
            long[] done, Exception[] firstError)
        {
            int attempt = 0;
            while (true)
            {
                if (job.Cancelled) throw new OperationCanceledException("已取消");
                // Another worker has failed, so this one stops and leaves its progress in done.
                if (firstError[0] != null) return;
                // 已完成则直接退出
                long have = Volatile.Read(ref done[s.Index]);
                if (have >= s.Length) return;

                // Starts right after the bytes already written; for example, segment 1000–1999
                // with 300 bytes done asks for "bytes=1300-1999".
                long curStart = s.Start + have;
                HttpWebRequest r = Http.Create(req.Url, req.Headers, false);
                r.Method = "GET";
                r.AddRange(curStart, s.End);
                r.Timeout = 30000;
                r.ReadWriteTimeout = 60000;
                job.Attach(r);

                HttpWebResponse resp = null;
                try
                {
                    try
                    {
                        resp = (HttpWebResponse)r.GetResponse();
                    }
                    catch (WebException wx)
                    {
                        if (job.Cancelled) throw new OperationCanceledException("已取消");
                        resp = wx.Response as HttpWebResponse;
                        if (resp == null) throw new IOException(wx.Message, wx);
                    }

                    int status = (int)resp.StatusCode;
                    // A 200 reply, or a 206 that starts at a different byte than requested, means
                    // the server is not honoring ranges. This is not retried and ends the whole
                    // segmented attempt.
                    if (status == 200) throw new NoRangeException(); // 未返回 Range 内容
                    if (status != 206) throw new IOException("HTTP " + status);
                    long gotStart = RangeStart(resp);
                    if (gotStart != curStart) throw new NoRangeException();

                    Stream rs = resp.GetResponseStream();
                    if (rs == null) throw new IOException("响应为空");
                    // A buffer size of 1 leaves the stream unbuffered, so each count stored in
                    // done covers bytes already handed to the file.
                    using (FileStream fs = new FileStream(tmpPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                    {
                        fs.Seek(curStart, SeekOrigin.Begin);
                        byte[] buf = new byte[65536];
                        long localDone = have;
                        while (localDone < s.Length)
                        {
                            if (job.Cancelled) throw new OperationCanceledException("已取消");
                            if (firstError[0] != null) return;
                            // Reads never go past the end of the segment, even if the server sends
                            // more.
                            int want = (int)Math.Min(buf.Length, s.Length - localDone);
                            int read = rs.Read(buf, 0, want);
                            // A stream that ends early throws, so the catch below retries from the
                            // updated done count.
                            if (read <= 0) throw new IOException("连接提前结束");
                            fs.Write(buf, 0, read);
                            localDone += read;
                            Volatile.Write(ref done[s.Index], localDone);
                        }
                    }
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (NoRangeException) { throw; }
                catch (Exception)
                {
                    if (job.Cancelled) throw new OperationCanceledException("已取消");
                    attempt++;
                    // Each segment gets three attempts, 1.2 s apart. The third failure rethrows to
                    // the thread, where it becomes firstError.
                    if (attempt >= 3) throw;
                    Thread.Sleep(1200);
                }
                finally
                {
                    if (resp != null) { try { resp.Close(); } catch { } }
                }
            }
        }

        /// <summary>
        /// Asks for byte 0 only, to learn the total size and whether ranges work; false tells the
        /// caller to fall back to a single stream.
        /// </summary>
        private static bool Probe(DownloadRequest req, DownloadJob job, out long total)
        {
            total = -1;
            HttpWebRequest r = Http.Create(req.Url, req.Headers, false);
            r.Method = "GET";
            r.AddRange(0, 0);
            r.Timeout = 30000;
            r.ReadWriteTimeout = 30000;
            job.Attach(r);
            HttpWebResponse resp = null;
            try
            {
                try
                {
                    resp = (HttpWebResponse)r.GetResponse();
                }
                catch (WebException wx)
                {
                    if (job.Cancelled) throw new OperationCanceledException("已取消");
                    resp = wx.Response as HttpWebResponse;
                    if (resp == null) throw new ShareException("下载连接失败：" + wx.Message, wx);
                }

                int status = (int)resp.StatusCode;
                string ct = resp.ContentType == null ? "" : resp.ContentType.ToLowerInvariant();
                if (ct.IndexOf("text/html", StringComparison.Ordinal) >= 0 ||
                    ct.IndexOf("application/json", StringComparison.Ordinal) >= 0)
                    throw new ShareException("服务器返回了网页/JSON 而不是文件（链接可能已失效或需要登录）");

                if (status == 206)
                {
                    // For example, "bytes 0-0/12345" gives 12345. An unknown total such as "*"
                    // gives -1, so the probe returns false.
                    total = TotalFromRange(resp);
                    return total > 0;
                }
                if (status == 416)
                {
                    long t = TotalFromRange(resp);
                    // A 416 whose Content-Range total is 0 means the file is empty, and this is
                    // reported as success with total 0.
                    if (t == 0) { total = 0; return true; }
                    return false;
                }
                if (status == 200)
                {
                    return false; // 不支持 Range，由调用方回落单流
                }
                throw new ShareException("下载失败：HTTP " + status);
            }
            finally
            {
                if (resp != null) { try { resp.Close(); } catch { } }
            }
        }

        /// <summary>
        /// Returns the number after the last '/' in Content-Range, or -1 when the header is missing
        /// or does not parse.
        /// </summary>
        private static long TotalFromRange(HttpWebResponse resp)
        {
            string h = "";
            try { h = resp.Headers["Content-Range"]; } catch { }
            if (String.IsNullOrEmpty(h)) return -1;
            int i = h.LastIndexOf('/');
            if (i < 0) return -1;
            long v;
            if (!long.TryParse(h.Substring(i + 1).Trim(), out v)) return -1;
            return v;
        }

        /// <summary>
        /// Returns the first number after the unit; for example, "bytes 100-199/1000" gives 100.
        /// Returns -1 when the header is missing or malformed.
        /// </summary>
        private static long RangeStart(HttpWebResponse resp)
        {
            string h = "";
            try { h = resp.Headers["Content-Range"]; } catch { }
            if (String.IsNullOrEmpty(h)) return -1;
            int space = h.IndexOf(' ');
            if (space < 0) return -1;
            int dash = h.IndexOf('-', space + 1);
            if (dash < 0) return -1;
            long v;
            if (!long.TryParse(h.Substring(space + 1, dash - space - 1).Trim(), out v)) return -1;
            return v;
        }

        private static void BuildPlan(long total, int count, out long[] starts, out long[] ends)
        {
            // Rounds the piece size up, and the last segment takes the remainder. For example,
            // total 10 with count 3 gives 0–3, 4–7 and 8–9. Total 9 with count 6 gives only five
            // segments, of 2, 2, 2, 2 and 1 bytes.
            long piece = (total + count - 1) / count;
            List<long> ss = new List<long>();
            List<long> ee = new List<long>();
            long s = 0;
            while (s < total)
            {
                long e = s + piece - 1;
                if (e >= total) e = total - 1;
                ss.Add(s);
                ee.Add(e);
                s = e + 1;
            }
            starts = ss.ToArray();
            ends = ee.ToArray();
        }

        private static long Sum(long[] done)
        {
            long t = 0;
            for (int i = 0; i < done.Length; i++) t += Volatile.Read(ref done[i]);
            return t;
        }

        private static string B64(string s)
        {
            // Base64 keeps the URL as a single token without spaces on the "url" line.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        // 元数据：YUNXSEG1\nurl <b64>\ntotal N\ncount N\n<idx> <start> <end> <done>\n...
        private static void WriteMeta(string path, string url, long total, List<Seg> segs, long[] done)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("YUNXSEG1");
                sb.AppendLine("url " + B64(url));
                sb.AppendLine("total " + total);
                sb.AppendLine("count " + segs.Count);
                foreach (Seg s in segs)
                {
                    // One line per segment: index, inclusive start and end, and bytes done.
                    sb.AppendLine(s.Index + " " + s.Start + " " + s.End + " " + Volatile.Read(ref done[s.Index]));
                }
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch { /* best effort */ }
        }

        private static bool TryReadMeta(string path, string url, out long total, out int count,
            out long[] starts, out long[] ends, out long[] dones)
        {
            // Any rejection below makes the caller delete the .meta and build a new plan.
            total = -1; count = 0; starts = null; ends = null; dones = null;
            try
            {
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                if (lines.Length < 4 || lines[0].Trim() != "YUNXSEG1") return false;
                if (lines[1].Trim() != "url " + B64(url)) return false;
                if (!lines[2].StartsWith("total ")) return false;
                if (!long.TryParse(lines[2].Substring(6).Trim(), out total) || total <= 0) return false;
                if (!lines[3].StartsWith("count ")) return false;
                if (!int.TryParse(lines[3].Substring(6).Trim(), out count)) return false;
                if (count < 1 || count > 1024) return false;
                if (lines.Length < 4 + count) return false;
                starts = new long[count]; ends = new long[count]; dones = new long[count];
                long expectStart = 0;
                for (int i = 0; i < count; i++)
                {
                    string[] parts = lines[4 + i].Trim().Split(' ');
                    if (parts.Length != 4) return false;
                    int idx; long s, e, d;
                    if (!int.TryParse(parts[0], out idx) || idx != i) return false;
                    if (!long.TryParse(parts[1], out s)) return false;
                    if (!long.TryParse(parts[2], out e)) return false;
                    if (!long.TryParse(parts[3], out d)) return false;
                    // Segments must follow each other without gaps, starting from byte 0, each
                    // with 0 ≤ done ≤ its length, and together they must end exactly at total.
                    if (s != expectStart || e < s || d < 0 || d > (e - s + 1)) return false;
                    starts[i] = s; ends[i] = e; dones[i] = d;
                    expectStart = e + 1;
                }
                if (expectStart != total) return false;
                return true;
            }
            catch { return false; }
        }

        private static void MoveToFinal(string tmpPath, string finalPath)
        {
            // An existing file at the final path is deleted first, so the move replaces it.
            if (File.Exists(finalPath)) Downloader.SafeDelete(finalPath);
            File.Move(tmpPath, finalPath);
        }

        private static void SafeDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private sealed class Seg
        {
            public int Index;
            public long Start;
            public long End;
            public long Length { get { return End - Start + 1; } }
        }

        /// <summary>
        /// Worker throws this when the server does not serve the requested range, and TryDownload
        /// turns it into fallback.
        /// </summary>
        private sealed class NoRangeException : Exception
        {
            public NoRangeException() : base("服务器不支持分段") { }
        }
    }
}
