using System;
using System.Text.RegularExpressions;

namespace YunXLite
{
    /// <summary>识别出的分享链接。Key 是平台接口使用的分享标识。</summary>
    public sealed class ParsedLink
    {
        public PlatformType Platform = PlatformType.Unknown;
        public string Raw = "";
        public string Key = "";
        public string Pwd = "";
    }

    public static class ShareLink
    {
        // 百度的 /s/1xxxx 与 init?surl=xxxx 指同一分享，接口使用去掉前导 1 的 surl
        static readonly Regex BaiduS = new Regex(@"pan\.baidu\.com/s/1([A-Za-z0-9_-]+)", RegexOptions.IgnoreCase);
        static readonly Regex BaiduInit = new Regex(@"pan\.baidu\.com/share/init\?surl=([A-Za-z0-9_-]+)", RegexOptions.IgnoreCase);
        static readonly Regex Quark = new Regex(@"pan\.quark\.cn/s/([A-Za-z0-9]+)", RegexOptions.IgnoreCase);
        static readonly Regex Pan123 = new Regex(@"((?:www\.)?(?:123pan\.com|123pan\.cn|123865\.com|123684\.com|123912\.com))/s/([A-Za-z0-9_-]+)", RegexOptions.IgnoreCase);
        static readonly Regex Code = new Regex(@"(?:[?&]pwd=|提取码\s*[:：]?\s*)([A-Za-z0-9]+)");

        /// <summary>从粘贴的文本中识别分享链接与提取码；提取码框里输入的优先。无法识别时 Platform 为 Unknown。</summary>
        public static ParsedLink Parse(string link, string pwd)
        {
            ParsedLink p = new ParsedLink();
            string text = link ?? "";
            Match m;
            if ((m = BaiduS.Match(text)).Success || (m = BaiduInit.Match(text)).Success)
            {
                p.Platform = PlatformType.Baidu;
                p.Key = m.Groups[1].Value;
                p.Raw = "https://pan.baidu.com/s/1" + p.Key;
            }
            else if ((m = Quark.Match(text)).Success)
            {
                p.Platform = PlatformType.Quark;
                p.Key = m.Groups[1].Value;
                p.Raw = "https://pan.quark.cn/s/" + p.Key;
            }
            else if ((m = Pan123.Match(text)).Success)
            {
                p.Platform = PlatformType.Pan123;
                p.Key = m.Groups[2].Value;
                p.Raw = "https://" + m.Groups[1].Value + "/s/" + p.Key;
            }
            string typed = (pwd ?? "").Trim();
            if (typed.Length > 0) p.Pwd = typed;
            else if ((m = Code.Match(text)).Success) p.Pwd = m.Groups[1].Value;
            return p;
        }
    }

    public static class Services
    {
        public static string PlatformName(PlatformType platform)
        {
            switch (platform)
            {
                case PlatformType.Baidu: return "百度网盘";
                case PlatformType.Quark: return "夸克网盘";
                case PlatformType.Pan123: return "123 云盘";
                default: return "未识别";
            }
        }

        public static IShareApi CreateApi(ParsedLink link, AppConfig cfg)
        {
            switch (link.Platform)
            {
                case PlatformType.Baidu: return new BaiduApi(link.Key, cfg.BaiduCookie);
                case PlatformType.Quark: return new QuarkApi(link.Key, cfg.QuarkCookie);
                case PlatformType.Pan123: return new Pan123Api(link.Key, cfg.Pan123Token, cfg.LoginUuid);
                default: throw new ShareException("无法识别分享链接");
            }
        }

        /// <summary>分享根目录的标识：百度按路径列目录，夸克与 123 按文件夹 id。</summary>
        public static string RootFid(PlatformType platform)
        {
            return platform == PlatformType.Baidu ? "/" : "0";
        }
    }
}
