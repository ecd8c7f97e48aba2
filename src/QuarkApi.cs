using System;
using System.Collections.Generic;
using System.Threading;

namespace YunXLite
{
    /// <summary>
    /// 夸克网盘分享：提取码换 stoken → 列目录 → 转存到自己网盘（轮询任务）取下载地址 → 删除转存副本。
    /// </summary>
    public sealed class QuarkApi : IShareApi
    {
        const string Api = "https://drive-h.quark.cn/1/clouddrive/";
        const string Query = "?pr=ucpro&fr=pc";
        const string Referer = "https://pan.quark.cn/";
        const int PageSize = 50;

        readonly string pwdId;
        readonly string cookie;
        string stoken = "", title = "";
        /// <summary>fid → share_fid_token（转存需要）与 fid → 分享内路径。</summary>
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly Dictionary<string, string> paths = new Dictionary<string, string>();
        /// <summary>GetDownload 转存到账号里的副本 fid，CleanupAfterDownload 删除后清空。</summary>
        string savedFid;

        public QuarkApi(string pwdId, string cookie)
        {
            this.pwdId = pwdId;
            this.cookie = cookie ?? "";
        }

        public string PlatformName { get { return Services.PlatformName(PlatformType.Quark); } }
        public string LoginUrl { get { return "https://pan.quark.cn/"; } }
        public string Title { get { return title; } }

        public void Init(string pwd)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["pwd_id"] = pwdId;
            body["passcode"] = pwd ?? "";
            Dictionary<string, object> data = Http.Obj(Call("share/sharepage/token" + Query, body), "data");
            stoken = Http.Str(data, "stoken");
            title = Http.Str(data, "title");
        }

        public List<FileItem> List(string dirFid)
        {
            List<FileItem> items = new List<FileItem>();
            string parentPath;
            if (!paths.TryGetValue(dirFid, out parentPath)) parentPath = "";
            for (int page = 1; ; page++)
            {
                Dictionary<string, object> r = Call("share/sharepage/detail" + Query + "&pwd_id=" + pwdId + "&stoken=" + Uri.EscapeDataString(stoken)
                    + "&pdir_fid=" + dirFid + "&force=0&_page=" + page + "&_size=" + PageSize + "&_fetch_total=1&_sort=file_type:asc,file_name:asc", null);
                object[] list = Http.Arr(Http.Obj(r, "data"), "list");
                foreach (object o in list)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    FileItem f = new FileItem();
                    f.Fid = Http.Str(d, "fid");
                    f.Name = Http.Str(d, "file_name");
                    f.Size = Http.Num(d, "size");
                    f.IsDir = Http.Str(d, "dir") == "True";
                    f.Path = parentPath + "/" + f.Name;
                    tokens[f.Fid] = Http.Str(d, "share_fid_token");
                    paths[f.Fid] = f.Path;
                    items.Add(f);
                }
                long total = Http.Num(Http.Obj(r, "metadata"), "_total");
                if (list.Length == 0 || page * PageSize >= total) return items;
            }
        }

        public DownloadSource GetDownload(FileItem file)
        {
            if (cookie.IndexOf("__puus=", StringComparison.Ordinal) < 0)
                throw new ShareException("夸克网盘下载需要登录：请在「账号 / 登录」中填写含 __puus 的 Cookie");

            Dictionary<string, object> save = new Dictionary<string, object>();
            save["fid_list"] = new string[] { file.Fid };
            save["fid_token_list"] = new string[] { tokens[file.Fid] };
            save["to_pdir_fid"] = "0";
            save["pwd_id"] = pwdId;
            save["stoken"] = stoken;
            save["pdir_fid"] = "0";
            save["scene"] = "link";
            string taskId = Http.Str(Http.Obj(Call("share/sharepage/save" + Query, save), "data"), "task_id");

            // 转存是异步任务：轮询到 status=2（完成）为止
            string fid = null;
            for (int i = 0; fid == null; i++)
            {
                if (i >= 60) throw new ShareException("夸克网盘：转存超时");
                Dictionary<string, object> task = Http.Obj(Call("task" + Query + "&task_id=" + taskId + "&retry_index=" + i, null), "data");
                if (Http.Num(task, "status") == 2)
                {
                    object[] fids = Http.Arr(Http.Obj(task, "save_as"), "save_as_top_fids");
                    if (fids.Length == 0) throw new ShareException("夸克网盘：转存结果为空");
                    fid = fids[0].ToString();
                }
                else Thread.Sleep(500);
            }

            savedFid = fid;
            Dictionary<string, object> dl = new Dictionary<string, object>();
            dl["fids"] = new string[] { savedFid };
            object[] links = Http.Arr(Call("file/download" + Query, dl), "data");
            string url = links.Length > 0 ? Http.Str(links[0] as Dictionary<string, object>, "download_url") : "";
            if (url.Length == 0) throw new ShareException("夸克网盘：未取得下载地址");

            DownloadSource src = new DownloadSource();
            src.Url = url;
            src.Headers = Headers(cookie);
            return src;
        }

        public void CleanupAfterDownload()
        {
            if (savedFid == null) return;
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["action_type"] = 2;
            body["filelist"] = new string[] { savedFid };
            body["exclude_fids"] = new string[0];
            savedFid = null;
            Call("file/delete" + Query, body);
        }

        /// <summary>检查 Cookie 的登录状态，返回昵称；未登录时抛出 ShareException。</summary>
        public static string VerifyCookie(string cookie)
        {
            Dictionary<string, object> r = Http.Json("https://pan.quark.cn/account/info?fr=pc&platform=pc", Headers(cookie), null, null);
            if (Http.Str(r, "success") != "True") throw new ShareException("夸克网盘：" + Http.Str(r, "msg"));
            return Http.Str(Http.Obj(r, "data"), "nickname");
        }

        static Dictionary<string, string> Headers(string cookie)
        {
            Dictionary<string, string> h = new Dictionary<string, string>();
            h["Cookie"] = cookie;
            h["Referer"] = Referer;
            h["User-Agent"] = Http.DefaultUserAgent;
            return h;
        }

        /// <summary>调用接口；body 非 null 时以 JSON POST。code 非 0 时抛出平台给出的消息。</summary>
        Dictionary<string, object> Call(string path, Dictionary<string, object> body)
        {
            Dictionary<string, object> r = Http.Json(Api + path, Headers(cookie), body == null ? null : Http.ToJson(body), "application/json;charset=UTF-8");
            if (Http.Num(r, "code") != 0) throw new ShareException("夸克网盘：" + Http.Str(r, "message"));
            return r;
        }
    }
}
