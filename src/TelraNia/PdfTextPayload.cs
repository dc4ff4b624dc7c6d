/*
 * Serializable data classes carried in the clipboard's custom format: Rows holds the text runs
 * grouped top to bottom, each row ordered left to right, with each run's font, size, color and
 * bounds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TelraNia
{
    [Serializable]
    public class PdfTextPayload
    {
        public List<List<TextRunPayload>> Rows { get; set; }
    }

    [Serializable]
    public class TextRunPayload
    {
        public string Text { get; set; }
        public string Family { get; set; }
        public float SizePt { get; set; }
        public double CanvasFontSz { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public Color Color { get; set; }
        public Rect Bounds { get; set; }
    }
}
