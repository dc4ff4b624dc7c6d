using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace TelraNia
{
    /// <summary>
    /// 对比报告封面的自定义内容（Pro 128）：工程名、参建单位、审核签章人与 LOGO，存在设置的 rpt_* 键里。
    /// </summary>
    internal sealed class ReportSettings
    {
        public const string KeyProject = "rpt_project", KeyParties = "rpt_parties", KeyReviewer = "rpt_reviewer", KeyLogoPath = "rpt_logo_path";

        public string Project = "";
        /// <summary>参建单位，一行一家。</summary>
        public string Parties = "";
        public string Reviewer = "";
        public string LogoPath = "";

        public static ReportSettings FromSettings(Dictionary<string, string> map)
        {
            return new ReportSettings
            {
                Project = AppSettings.Get(map, KeyProject, "").Trim(),
                Parties = AppSettings.Get(map, KeyParties, "").Trim(),
                Reviewer = AppSettings.Get(map, KeyReviewer, "").Trim(),
                LogoPath = AppSettings.Get(map, KeyLogoPath, "").Trim()
            };
        }

        public void WriteTo(Dictionary<string, string> map)
        {
            map[KeyProject] = Project ?? "";
            map[KeyParties] = Parties ?? "";
            map[KeyReviewer] = Reviewer ?? "";
            map[KeyLogoPath] = LogoPath ?? "";
        }

        /// <summary>
        /// 读 LOGO 并转成 PNG 字节（PDFsharp 直接可嵌）。读不出时返回 null，detail 说明原因。
        /// </summary>
        public static byte[] LoadLogo(string path, out int width, out int height, out string detail)
        {
            width = height = 0;
            detail = "";
            if (string.IsNullOrWhiteSpace(path)) { detail = Localizer.T("没有设置 LOGO。"); return null; }
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) { detail = Localizer.Tf("LOGO 文件不存在：{0}", path); return null; }
                BitmapFrame frame;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    frame = BitmapFrame.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(frame);
                using (var ms = new MemoryStream())
                {
                    enc.Save(ms);
                    width = frame.PixelWidth;
                    height = frame.PixelHeight;
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                detail = Localizer.Tf("LOGO 读不出来：{0}", ex.Message);
                return null;
            }
        }
    }
}
