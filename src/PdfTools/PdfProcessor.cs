using System;
using System.IO;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfTools
{
    /// <summary>打开前对 PDF 字节的整理，与签名检测。</summary>
    public static class PdfProcessor
    {
        private static readonly byte[] Header = Encoding.ASCII.GetBytes("%PDF-");
        private static readonly byte[] Eof = Encoding.ASCII.GetBytes("%%EOF");
        private static readonly byte[] ByteRange = Encoding.ASCII.GetBytes("/ByteRange");
        private static readonly byte[] Encrypt = Encoding.ASCII.GetBytes("/Encrypt");

        /// <summary>文件里有没有数字签名（签名字典的 /ByteRange 总是以明文写在文件里，不进对象流）。</summary>
        public static bool HasSignature(byte[] pdf)
        {
            if (pdf == null || pdf.Length == 0) return false;
            int at = 0;
            while ((at = IndexOf(pdf, ByteRange, at)) >= 0)
            {
                int i = at + ByteRange.Length;
                while (i < pdf.Length && IsWhite(pdf[i])) i++;
                if (i < pdf.Length && pdf[i] == (byte)'[') return true;
                at = i;
            }
            return false;
        }

        /// <summary>打开前的整理（可在后台线程做）：与 CompactPdf 相同，不带密码。null = 用原字节。</summary>
        public static byte[] NormalizeDocument(byte[] pdf) => CompactPdf(pdf, null);

        /// <summary>
        /// 去掉 %PDF- 文件头之前与最后一个 %%EOF 之后的杂字节；文件带增量更新（多个 %%EOF）且未加密、
        /// 未签名时，把各次修订合成一份完整重写（PDFsharp）。没有可整理的、或整理失败时回 null（调用方用原字节）。
        /// </summary>
        public static byte[] CompactPdf(byte[] pdf, string password)
        {
            if (pdf == null || pdf.Length == 0) return null;
            int start = IndexOf(pdf, Header, 0);
            if (start < 0 || start > 1024) return null;
            int lastEof = LastIndexOf(pdf, Eof);
            if (lastEof < start) return null;
            int end = lastEof + Eof.Length;
            if (end < pdf.Length && pdf[end] == (byte)'\r') end++;
            if (end < pdf.Length && pdf[end] == (byte)'\n') end++;
            byte[] trimmed = pdf;
            if (start > 0 || end < pdf.Length)
            {
                trimmed = new byte[end - start];
                Buffer.BlockCopy(pdf, start, trimmed, 0, trimmed.Length);
            }
            int eofs = 0;
            for (int at = 0; (at = IndexOf(trimmed, Eof, at)) >= 0; at += Eof.Length) eofs++;
            if (eofs > 1 && IndexOf(trimmed, Encrypt, 0) < 0 && !HasSignature(trimmed))
            {
                byte[] merged = Rewrite(trimmed, password);
                if (merged != null) return merged;
            }
            return ReferenceEquals(trimmed, pdf) ? null : trimmed;
        }

        private static byte[] Rewrite(byte[] pdf, string password)
        {
            try
            {
                using (var input = new MemoryStream(pdf, false))
                using (PdfDocument doc = string.IsNullOrEmpty(password)
                    ? PdfReader.Open(input, PdfDocumentOpenMode.Modify)
                    : PdfReader.Open(input, password, PdfDocumentOpenMode.Modify))
                {
                    if (doc.PageCount <= 0) return null;
                    using (var output = new MemoryStream())
                    {
                        doc.Save(output, false);
                        byte[] bytes = output.ToArray();
                        return bytes.Length > 0 ? bytes : null;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool IsWhite(byte b) => b == 0x20 || b == 0x0A || b == 0x0D || b == 0x09 || b == 0x0C || b == 0x00;

        private static int IndexOf(byte[] data, byte[] needle, int from)
        {
            if (from < 0) from = 0;
            int i = data.AsSpan(from).IndexOf(needle);
            return i < 0 ? -1 : from + i;
        }

        private static int LastIndexOf(byte[] data, byte[] needle) => data.AsSpan().LastIndexOf(needle);
    }
}
