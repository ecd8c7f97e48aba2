using System;
using System.Collections.Generic;

namespace YunXLite
{
    /// <summary>
    /// 百度网盘分享：验证提取码（randsk 作为 BDCLND Cookie）→ 按路径列目录 → 转存到自己网盘取 dlink 下载 → 删除转存副本。
    /// </summary>
    public sealed class BaiduApi : IShareApi
    {
        const string Host = "https://pan.baidu.com";
        const string Common = "&channel=chunlei&web=1&app_id=250528&clienttype=0";
        const string Form = "application/x-www-form-urlencoded; charset=UTF-8";
        const int PageSize = 100;
        /// <summary>转存目标文件夹（登录账号的网盘里）。</summary>
        const string SaveFolder = "/YunX-Lite";

        readonly string surl;
        readonly string cookie;
        string randsk = "", shareId = "", uk = "", title = "", bdstoken = "";
        /// <summary>列目录时记下的 路径 → fs_id，转存时使用。</summary>
        readonly Dictionary<string, string> fsIds = new Dictionary<string, string>();
        /// <summary>GetDownload 转存的副本路径，CleanupAfterDownload 删除后清空。</summary>
        string savedPath;

        public BaiduApi(string surl, string cookie)
        {
            this.surl = surl;
            this.cookie = cookie ?? "";
        }

        public string PlatformName { get { return Services.PlatformName(PlatformType.Baidu); } }
        public string LoginUrl { get { return "https://pan.baidu.com/"; } }
        public string Title { get { return title; } }

        public void Init(string pwd)
        {
            if (!String.IsNullOrEmpty(pwd))
            {
                Dictionary<string, object> v = Call("/share/verify?surl=" + surl + "&t=" + DateTime.UtcNow.Ticks / 10000 + Common,
                    "pwd=" + Uri.EscapeDataString(pwd) + "&vcode=&vcode_str=");
                randsk = Http.Str(v, "randsk");
            }
            Dictionary<string, object> root = ListPage("/", 1);
            shareId = Http.Str(root, "share_id");
            uk = Http.Str(root, "uk");
            title = Http.Str(root, "title");
        }

        public List<FileItem> List(string dirFid)
        {
            List<FileItem> items = new List<FileItem>();
            for (int page = 1; ; page++)
            {
                object[] list = Http.Arr(ListPage(dirFid, page), "list");
                foreach (object o in list)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    FileItem f = new FileItem();
                    f.Path = Http.Str(d, "path");
                    f.Fid = f.Path;
                    f.Name = Http.Str(d, "server_filename");
                    f.Size = Http.Num(d, "size");
                    f.IsDir = Http.Num(d, "isdir") == 1;
                    fsIds[f.Path] = Http.Str(d, "fs_id");
                    items.Add(f);
                }
                if (list.Length < PageSize) return items;
            }
        }

        public DownloadSource GetDownload(FileItem file)
        {
            if (cookie.IndexOf("BDUSS=", StringComparison.Ordinal) < 0)
                throw new ShareException("百度网盘下载需要登录：请在「账号 / 登录」中填写含 BDUSS 的 Cookie");
            if (bdstoken.Length == 0) bdstoken = Http.Str(LoginInfo(cookie), "bdstoken");

            Dictionary<string, object> t = Call("/share/transfer?shareid=" + shareId + "&from=" + uk + "&bdstoken=" + bdstoken + "&ondup=newcopy" + Common,
                "fsidlist=" + Uri.EscapeDataString("[" + fsIds[file.Fid] + "]") + "&path=" + Uri.EscapeDataString(SaveFolder));
            object[] moved = Http.Arr(Http.Obj(t, "extra"), "list");
            savedPath = moved.Length > 0 ? Http.Str(moved[0] as Dictionary<string, object>, "to") : SaveFolder + "/" + file.Name;

            Dictionary<string, object> m = Call("/api/filemetas?dlink=1&target=" + Uri.EscapeDataString(Http.ToJson(new string[] { savedPath })) + Common, null);
            object[] info = Http.Arr(m, "info");
            string dlink = info.Length > 0 ? Http.Str(info[0] as Dictionary<string, object>, "dlink") : "";
            if (dlink.Length == 0) throw new ShareException("百度网盘：未取得下载链接");

            DownloadSource src = new DownloadSource();
            src.Url = dlink;
            src.Headers["Cookie"] = cookie;
            // dlink 只接受官方客户端的 User-Agent
            src.Headers["User-Agent"] = "pan.baidu.com";
            return src;
        }

        public void CleanupAfterDownload()
        {
            if (savedPath == null) return;
            string path = savedPath;
            savedPath = null;
            Call("/api/filemanager?opera=delete&async=0&onnest=fail&bdstoken=" + bdstoken + Common,
                "filelist=" + Uri.EscapeDataString(Http.ToJson(new string[] { path })));
        }

        /// <summary>检查 Cookie 的登录状态，返回用户名；未登录时抛出 ShareException。</summary>
        public static string VerifyCookie(string cookie)
        {
            return Http.Str(LoginInfo(cookie), "username");
        }

        static Dictionary<string, object> LoginInfo(string cookie)
        {
            Dictionary<string, string> h = new Dictionary<string, string>();
            h["Cookie"] = cookie;
            return Http.Obj(Check(Http.Json(Host + "/api/loginStatus?" + Common.Substring(1), h, null, null)), "login_info");
        }

        Dictionary<string, object> ListPage(string dir, int page)
        {
            return Call("/share/list?shorturl=" + surl + (dir == "/" ? "&root=1" : "&dir=" + Uri.EscapeDataString(dir))
                + "&page=" + page + "&num=" + PageSize + "&order=name&desc=0&showempty=0" + Common, null);
        }

        /// <summary>带分享 Cookie 调用接口；body 非 null 时以表单 POST。</summary>
        Dictionary<string, object> Call(string path, string body)
        {
            Dictionary<string, string> h = new Dictionary<string, string>();
            List<string> parts = new List<string>();
            if (cookie.Length > 0) parts.Add(cookie);
            if (randsk.Length > 0) parts.Add("BDCLND=" + randsk);
            h["Cookie"] = String.Join("; ", parts.ToArray());
            h["Referer"] = Host + "/s/1" + surl;
            return Check(Http.Json(Host + path, h, body, Form));
        }

        static Dictionary<string, object> Check(Dictionary<string, object> r)
        {
            long errno = Http.Num(r, "errno");
            if (errno == 0) return r;
            string msg = Http.Str(r, "err_msg");
            if (msg.Length == 0) msg = Http.Str(r, "show_msg");
            throw new ShareException("百度网盘：" + (msg.Length > 0 ? msg : "错误码 " + errno));
        }
    }
}
