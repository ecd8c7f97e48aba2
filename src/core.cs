/*
 * Declares the application constants, the platform enum, the contract each share-platform client
 * implements, and the plain data types passed between listing, link resolution and download.
 * DownloadJob tracks the HTTP requests of one file's download so they can be aborted together. Fmt
 * renders byte counts for display.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace YunXLite
{
    // ============================================================================
    //  全局常量
    // ============================================================================

    internal static class AppInfo
    {
        /// <summary>工具显示名称。</summary>
        public const string Name = "游客之家网盘提速工具";
        /// <summary>工具版本。</summary>
        public const string Version = "1.4.7";
        /// <summary>更新/分发页面。</summary>
        public const string UpdateUrl = "https://www.update-site.example/gx/YunX-Lite";
        /// <summary>默认广告展示文案。</summary>
        public const string DefaultAdText = "离线GM网游仓库：www.ad-site.example";
        /// <summary>默认广告跳转地址。</summary>
        public const string DefaultAdUrl = "https://www.ad-site.example";
    }

    // ============================================================================
    //  平台标识
    // ============================================================================
    public enum PlatformType { Unknown, Baidu, Quark, Pan123 }

    // ============================================================================
    //  网盘 API 契约
    // ============================================================================
    public interface IShareApi
    {
        string PlatformName { get; }
        string LoginUrl { get; }
        string Title { get; }
        /// <summary>
        /// Takes the extraction code; the command-line flow calls it before List and GetDownload.
        /// </summary>
        void Init(string pwd);
        /// <summary>
        /// dirFid is a folder's Fid, starting from the platform's root identifier.
        /// </summary>
        List<FileItem> List(string dirFid);
        DownloadSource GetDownload(FileItem file);
        /// <summary>
        /// The command-line flow calls this after each download attempt.
        /// </summary>
        void CleanupAfterDownload();
    }

    // ============================================================================
    //  共享数据类型
    // ============================================================================

    /// <summary>分享里的一项：文件或文件夹。Fid 是平台列目录、取直链时使用的标识。</summary>
    public sealed class FileItem
    {
        public string Fid = "";
        public string Name = "";
        public string Path = "";
        public long Size;
        public bool IsDir;
    }

    /// <summary>直链及其下载所需的请求头。</summary>
    public sealed class DownloadSource
    {
        public string Url = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
    }

    /// <summary>一次下载的参数。</summary>
    public sealed class DownloadRequest
    {
        public string Url = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public string SaveDir = "";
        public string FileName = "";
        public long ExpectedSize;
        /// <summary>
        /// Number of parallel connections; the command-line flow passes 1..1024 or the configured
        /// count.
        /// </summary>
        public int Connections = 1;
    }

    /// <summary>网盘接口或下载失败，Message 是给用户看的原因。</summary>
    public sealed class ShareException : Exception
    {
        public ShareException(string message) : base(message) { }
        public ShareException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>一个文件的下载任务：登记其 HTTP 请求，取消时一并中止。线程安全。</summary>
    public sealed class DownloadJob
    {
        /// <summary>
        /// Shared by download threads and guarded by locking the list itself.
        /// </summary>
        private readonly List<HttpWebRequest> requests = new List<HttpWebRequest>();
        /// <summary>
        /// Volatile so Cancelled reads see Abort's write from another thread without taking the
        /// lock.
        /// </summary>
        private volatile bool cancelled;

        public bool Cancelled { get { return cancelled; } }

        public void Attach(HttpWebRequest req)
        {
            // Adding under the lock and checking the flag afterwards means a request registered
            // while Abort runs is aborted either by Abort's snapshot or by the check below.
            lock (requests) { requests.Add(req); }
            // 取消之后才登记的请求立即中止
            if (cancelled) req.Abort();
        }

        /// <summary>取消按钮 / 关闭窗口：标记取消并中止所有请求。</summary>
        public void Abort()
        {
            // The flag is set before aborting, so an Attach that misses the snapshot still sees
            // it.
            cancelled = true;
            AbortRequests();
        }

        /// <summary>中止已登记的请求，但不标记取消（某个分段失败时使用）。</summary>
        public void AbortRequests()
        {
            HttpWebRequest[] all;
            // Copies and clears under the lock, then aborts outside it, so each registration is
            // aborted at most once here; errors from Abort are ignored.
            lock (requests) { all = requests.ToArray(); requests.Clear(); }
            foreach (HttpWebRequest r in all)
            {
                try { r.Abort(); } catch { }
            }
        }
    }

    public static class Fmt
    {
        /// <summary>可读大小，例如 512 B、1.5 KB、2.25 GB。</summary>
        public static string Size(long bytes)
        {
            // Divides by 1024 until below 1024 or at TB. For example, 1536 gives 1.5 with i 0,
            // shown as "1.5 KB", and 15360 gives "15 KB"; values from 10 up use one decimal place.
            if (bytes < 1024) return bytes + " B";
            string[] units = { "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = -1;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return v.ToString(v < 10 ? "0.##" : "0.#") + " " + units[i];
        }
    }
}
