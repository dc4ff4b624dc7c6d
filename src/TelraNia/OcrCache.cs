using System.Globalization;

namespace TelraNia
{
    /// <summary>
    /// OCR 结果缓存的键：同一份图像只有在识别语言和引擎（系统 OCR 的语言、离线扩展包的语言与版本）
    /// 都没变时才沿用上次的结果。
    /// </summary>
    public static class OcrCache
    {
        public static string OcrModelSetKey(string uiLang)
        {
            string native = "";
            string ext = "";
            try { native = OcrHost.NativeAvailable ? OcrHost.NativeLanguages : ""; } catch { }
            try { ext = OcrHost.ExtensionInstalled ? OcrHost.ExtensionLanguages + "@" + OcrHost.GetVersion(OcrHost.PluginDir) : ""; } catch { }
            return string.Format(CultureInfo.InvariantCulture, "ui={0}|sys={1}|ext={2}", uiLang ?? "", native, ext);
        }
    }
}
