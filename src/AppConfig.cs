using System;
using System.IO;
using System.Text;

namespace YunXLite
{
    /// <summary>程序设置：保存在程序目录下的 YunX-Lite.ini，每行一个 key=value。字符串从不为 null。</summary>
    public sealed class AppConfig
    {
        public string SaveDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads");
        public int DownloadThreads = 16;
        public string LastLink = "";
        public string BaiduCookie = "";
        public string QuarkCookie = "";
        public string Pan123Token = "";
        /// <summary>123 云盘的登录设备 id：首次加载时生成并保存，之后不变。</summary>
        public string LoginUuid = "";
        /// <summary>广告轮播，格式见 AdBanner.SetSlides：文案|网址;;文案|网址。</summary>
        public string AdSlides = AppInfo.DefaultAdText + "|" + AppInfo.DefaultAdUrl;
        /// <summary>非空时所有网盘请求改发到此地址（见 Http.ApiHost）。</summary>
        public string ApiHost = "";
        public string UpdateUrl = "https://updates.example/gx/YunX-Lite";

        public static string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "YunX-Lite.ini"); }
        }

        public static AppConfig Load()
        {
            AppConfig c = new AppConfig();
            if (File.Exists(FilePath))
            {
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string v = line.Substring(eq + 1).Trim();
                    switch (line.Substring(0, eq).Trim())
                    {
                        case "SaveDir": if (v.Length > 0) c.SaveDir = v; break;
                        case "DownloadThreads": int.TryParse(v, out c.DownloadThreads); break;
                        case "LastLink": c.LastLink = v; break;
                        case "BaiduCookie": c.BaiduCookie = v; break;
                        case "QuarkCookie": c.QuarkCookie = v; break;
                        case "Pan123Token": c.Pan123Token = v; break;
                        case "LoginUuid": c.LoginUuid = v; break;
                        case "AdSlides": c.AdSlides = v; break;
                        case "ApiHost": c.ApiHost = v; break;
                        case "UpdateUrl": if (v.Length > 0) c.UpdateUrl = v; break;
                    }
                }
            }
            if (c.LoginUuid.Length == 0)
            {
                c.LoginUuid = Guid.NewGuid().ToString("N");
                c.SaveQuiet();
            }
            Http.ApiHost = c.ApiHost;
            return c;
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SaveDir=" + SaveDir);
            sb.AppendLine("DownloadThreads=" + DownloadThreads);
            sb.AppendLine("LastLink=" + LastLink);
            sb.AppendLine("BaiduCookie=" + BaiduCookie);
            sb.AppendLine("QuarkCookie=" + QuarkCookie);
            sb.AppendLine("Pan123Token=" + Pan123Token);
            sb.AppendLine("LoginUuid=" + LoginUuid);
            sb.AppendLine("AdSlides=" + AdSlides);
            sb.AppendLine("ApiHost=" + ApiHost);
            sb.AppendLine("UpdateUrl=" + UpdateUrl);
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>保存，忽略写入错误（例如程序目录只读）。</summary>
        public void SaveQuiet()
        {
            try { Save(); } catch { }
        }
    }
}
