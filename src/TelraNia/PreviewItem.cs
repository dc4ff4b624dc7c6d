using System.Windows.Media.Imaging;

namespace TelraNia
{
    /// <summary>粘贴的内容从哪里来。</summary>
    public enum PasteSourceKind
    {
        None,
        ExternalImage,
        SystemImage,
        InternalVisuals,
        PdfElements,
        SystemText
    }

    /// <summary>剪贴板上可粘贴的内容：来源，以及图片或文字（内部对象只有来源）。</summary>
    public sealed class PreviewItem
    {
        public PasteSourceKind Source { get; }
        public BitmapSource Image { get; }
        public string Text { get; }

        public PreviewItem(PasteSourceKind source, BitmapSource image, string text)
        {
            Source = source;
            Image = image;
            Text = text;
        }
    }
}
