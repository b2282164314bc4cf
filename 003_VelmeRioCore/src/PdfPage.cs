using VelmeRio.Core.Ocr;

namespace VelmeRio.Core
{
    /// <summary>One page as PdfWriter writes it: the encoded image, its size, and the optional OCR text layer.</summary>
    public class PdfPage
    {
        public byte[] Data;
        public PageFormat Format;
        public int PixelWidth, PixelHeight;
        public double WidthPt, HeightPt;
        public OcrPage Ocr;
    }
}
