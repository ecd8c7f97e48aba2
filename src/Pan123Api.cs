using System;
using System.Collections.Generic;

namespace YunXLite
{
    /// <summary>
    /// 123 云盘分享：每次列目录都带 ShareKey / SharePwd；下载需登录令牌，取 DownloadURL 后再跟随一次跳转得到直链。
    /// </summary>
    public sealed class Pan123Api : IShareApi
    {
        const string Api = "https://www.123pan.com/b/api/";

        readonly string shareKey;
        readonly string token;
        readonly string loginUuid;
        string pwd = "", title = "";
        /// <summary>FileId → 列表项（下载需要 Etag、S3KeyFlag、Size）与分享内路径。</summary>
        readonly Dictionary<string, Dictionary<string, object>> infos = new Dictionary<string, Dictionary<string, object>>();
        readonly Dictionary<string, string> paths = new Dictionary<string, string>();

        public Pan123Api(string shareKey, string token, string loginUuid)
        {
            this.shareKey = shareKey;
            this.token = token ?? "";
            this.loginUuid = loginUuid ?? "";
        }

        public string PlatformName { get { return Services.PlatformName(PlatformType.Pan123); } }
        public string LoginUrl { get { return "https://www.123pan.com/"; } }
        public string Title { get { return title; } }

        public void Init(string pwd)
        {
            this.pwd = pwd ?? "";
            // 分享名即根目录第一项的名称
            List<FileItem> root = List(Services.RootFid(PlatformType.Pan123));
            title = root.Count > 0 ? root[0].Name : shareKey;
        }

        public List<FileItem> List(string dirFid)
        {
            List<FileItem> items = new List<FileItem>();
            string parentPath;
            if (!paths.TryGetValue(dirFid, out parentPath)) parentPath = "";
            for (int page = 1; ; page++)
            {
                Dictionary<string, object> data = Http.Obj(Call("share/get?limit=100&next=1&orderBy=file_name&orderDirection=asc&shareKey=" + shareKey
                    + "&SharePwd=" + Uri.EscapeDataString(pwd) + "&ParentFileId=" + dirFid + "&Page=" + page + "&event=homeListFile&operateType=1", null), "data");
                foreach (object o in Http.Arr(data, "InfoList"))
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    FileItem f = new FileItem();
                    f.Fid = Http.Str(d, "FileId");
                    f.Name = Http.Str(d, "FileName");
                    f.Size = Http.Num(d, "Size");
                    f.IsDir = Http.Num(d, "Type") == 1;
                    f.Path = parentPath + "/" + f.Name;
                    infos[f.Fid] = d;
                    paths[f.Fid] = f.Path;
                    items.Add(f);
                }
                // Next 为 -1 表示已是最后一页
                if (Http.Str(data, "Next") == "-1") return items;
            }
        }

        public DownloadSource GetDownload(FileItem file)
        {
            if (token.Length == 0) throw new ShareException("123 云盘下载需要登录：请在「账号 / 登录」中填写登录令牌");
            Dictionary<string, object> d = infos[file.Fid];
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["ShareKey"] = shareKey;
            body["FileID"] = Http.Num(d, "FileId");
            body["S3keyFlag"] = Http.Str(d, "S3KeyFlag");
            body["Size"] = Http.Num(d, "Size");
            body["Etag"] = Http.Str(d, "Etag");
            string url = Http.Str(Http.Obj(Call("share/download/info", body), "data"), "DownloadURL");
            if (url.Length == 0) throw new ShareException("123 云盘：未取得下载地址");
            // DownloadURL 返回一段 JSON，其中 redirect_url 才是文件直链
            string direct = Http.Str(Http.Obj(Check(Http.Json(url, Headers(token, loginUuid), null, null)), "data"), "redirect_url");

            DownloadSource src = new DownloadSource();
            src.Url = direct.Length > 0 ? direct : url;
            return src;
        }

        /// <summary>123 云盘直接下载分享文件，不转存，没有需要撤销的内容。</summary>
        public void CleanupAfterDownload() { }

        /// <summary>检查登录令牌，返回昵称；令牌无效时抛出 ShareException。</summary>
        public static string VerifyToken(string token, string loginUuid)
        {
            return Http.Str(Http.Obj(Check(Http.Json(Api + "user/info", Headers(token, loginUuid), null, null)), "data"), "Nickname");
        }

        static Dictionary<string, string> Headers(string token, string loginUuid)
        {
            Dictionary<string, string> h = new Dictionary<string, string>();
            if (token.Length > 0) h["Authorization"] = "Bearer " + token;
            h["LoginUuid"] = loginUuid;
            h["platform"] = "web";
            h["App-Version"] = "3";
            h["Referer"] = "https://www.123pan.com/";
            return h;
        }

        Dictionary<string, object> Call(string path, Dictionary<string, object> body)
        {
            return Check(Http.Json(Api + path, Headers(token, loginUuid), body == null ? null : Http.ToJson(body), "application/json;charset=UTF-8"));
        }

        static Dictionary<string, object> Check(Dictionary<string, object> r)
        {
            if (Http.Num(r, "code") == 0) return r;
            throw new ShareException("123 云盘：" + Http.Str(r, "message"));
        }
    }
}
