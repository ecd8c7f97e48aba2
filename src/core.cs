using System;
using System.Collections.Generic;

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
        /// <summary>
        /// Callers invoke Init with the share code before reading Title or calling List or
        /// GetDownload.
        /// </summary>
        string PlatformName { get; }
        string LoginUrl { get; }
        string Title { get; }
        /// <summary>
        /// pwd may be empty when the share has no code.
        /// </summary>
        void Init(string pwd);
        /// <summary>
        /// Returns the direct children of the given folder. Callers start from Services.RootFid for
        /// the platform.
        /// </summary>
        List<FileItem> List(string dirFid);
        DownloadSource GetDownload(FileItem file);
        /// <summary>
        /// Called after each GetDownload, including failed downloads in the CLI.
        /// </summary>
        void CleanupAfterDownload();
    }
}
