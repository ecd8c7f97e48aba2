/*
 * Turns a selection of files and folders into a flat download list. Collect visits each selected
 * item, CollectDir lists a folder through api.List and recurses into its subfolders, and AddFile
 * records each file together with the relative folder it belongs in. Folder paths are gathered
 * case-insensitively in discovery order and returned through dirs. One shared set removes
 * duplicate files across the whole walk. The cancelled callback is polled before every item and
 * throws OperationCanceledException once it returns true.
 */
using System;
using System.Collections.Generic;

namespace YunXLite
{
    /// <summary>待下载文件：HTTP 名 + 相对保存目录（不含文件名）。</summary>
    public sealed class DownloadEntry
    {
        public FileItem File;
        /// <summary>相对槽位根目录的路径，如 「gm/TxBook」；单文件为 ""。</summary>
        public string RelDir = "";

        public DownloadEntry(FileItem file, string relDir)
        {
            File = file;
            RelDir = relDir;
        }
    }

    public static class DownloadPlanner
    {
        /// <summary>
        /// Selected roots are at depth 0, so up to 65 nested folder levels are walked before
        /// CollectDir throws.
        /// </summary>
        const int MaxDepth = 64;

        public static List<DownloadEntry> Collect(IShareApi api, IEnumerable<FileItem> selected,
            string baseRel, Func<bool> cancelled, Action<string> status, out List<string> dirs)
        {
            List<DownloadEntry> entries = new List<DownloadEntry>();
            List<string> dirList = new List<string>();
            HashSet<string> dirSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // 按 Fid 去重：坚果云根下「维修3.rar」与子目录里的同名文件会得到相同 ReadUri，
            // 若只按 relPath+Name 则算两条任务，并行下载易抢同一 .part 导致中断。
            HashSet<string> fileSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (FileItem root in selected)
            {
                if (root == null) continue;
                CheckCancel(cancelled);
                if (root.IsDir)
                    CollectDir(api, root, baseRel, 0, entries, dirList, dirSet, fileSet, cancelled, status);
                else
                    AddFile(root, baseRel, entries, fileSet);
            }

            dirs = dirList;
            return entries;
        }

        static void CollectDir(IShareApi api, FileItem dir, string parentRel, int depth,
            List<DownloadEntry> entries, List<string> dirList, HashSet<string> dirSet,
            HashSet<string> fileSet, Func<bool> cancelled, Action<string> status)
        {
            if (depth > MaxDepth) throw new ShareException("目录层级超过 " + MaxDepth + " 层，已停止：" + dir.Name);
            CheckCancel(cancelled);

            // The folder name is sanitized, and an empty or all-invalid name becomes "_".
            string myRel = Downloader.CombineDir(parentRel, dir.Name);
            // A folder reached twice under the same relative path is added to dirs and reported
            // only once, but its children are still fetched; AddFile then drops the repeated
            // files.
            if (dirSet.Add(myRel))
            {
                dirList.Add(myRel);
                if (status != null) status("正在扫描文件夹：" + myRel);
            }

            List<FileItem> children = api.List(dir.Fid);
            foreach (FileItem child in children)
            {
                if (child == null) continue;
                CheckCancel(cancelled);
                if (child.IsDir)
                    CollectDir(api, child, myRel, depth + 1, entries, dirList, dirSet, fileSet, cancelled, status);
                else
                    AddFile(child, myRel, entries, fileSet);
            }
        }

        static void AddFile(FileItem file, string relDir, List<DownloadEntry> entries, HashSet<string> fileSet)
        {
            // A file without a Fid falls back to Path plus "/" plus Name as its key, so two such
            // files differ only when their path or name differs.
            string key = file.Fid.Length > 0 ? file.Fid : (file.Path + "/" + file.Name);
            if (!fileSet.Add(key)) return;
            entries.Add(new DownloadEntry(file, relDir));
        }

        static void CheckCancel(Func<bool> cancelled)
        {
            if (cancelled != null && cancelled()) throw new OperationCanceledException("已取消");
        }
    }
}
