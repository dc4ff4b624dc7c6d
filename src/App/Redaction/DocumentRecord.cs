/*
 * Holds one document's name, file path, creation text and note; Id is the file name without
 * directory or extension.
 */
using System.IO;

namespace App.Redaction
{
    internal sealed class DocumentRecord
    {
        public string Id => System.IO.Path.GetFileNameWithoutExtension(File ?? "") ?? "";
        public string Name { get; set; } = "";
        public string File { get; set; } = "";
        public string Created { get; set; } = "";
        public string Note { get; set; } = "";
    }
}
