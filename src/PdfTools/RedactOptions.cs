using System.Collections.Generic;
using TelraNia;

namespace PdfTools
{
    // 脱敏后「干净导出」的三个选项（元数据、附件、书签），按设置表保存，下次打开复核窗时沿用。
    internal static class RedactOptions
    {
        public static bool StripMetadata
        {
            get { return AppSettings.GetBool(AppSettings.Load(), AppSettings.KeyRedactStripMetadata, false); }
        }

        public static bool DropAttachments
        {
            get { return AppSettings.GetBool(AppSettings.Load(), AppSettings.KeyRedactDropAttachments, false); }
        }

        public static bool ClearOutline
        {
            get { return AppSettings.GetBool(AppSettings.Load(), AppSettings.KeyRedactClearOutline, false); }
        }

        // Saves the three choices in one write.
        public static void Save(bool stripMetadata, bool dropAttachments, bool clearOutline)
        {
            string err;
            AppSettings.Mutate(delegate(Dictionary<string, string> m)
            {
                if (m == null) return;
                m[AppSettings.KeyRedactStripMetadata] = stripMetadata ? "1" : "0";
                m[AppSettings.KeyRedactDropAttachments] = dropAttachments ? "1" : "0";
                m[AppSettings.KeyRedactClearOutline] = clearOutline ? "1" : "0";
            }, out err);
        }
    }
}
