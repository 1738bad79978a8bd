// Stand-in for DevExpress's PDF document processor (DevExpress.Pdf), which no registry here
// serves: graphics recorded in points at 72 DPI from the page's top-left corner, y downward, and
// drawn onto a page with PDFsharp.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace DevExpress.Pdf
{
    public class PdfGraphics : IDisposable
    {
        /// <summary>Every font family is drawn with DejaVu Sans (Debian's fonts-dejavu-core).</summary>
        private class DejaVuFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                return new FontResolverInfo("DejaVuSans" + (isBold ? "-Bold" : "") + (isItalic ? (isBold ? "Oblique" : "-Oblique") : ""));
            }

            public byte[] GetFont(string faceName)
            {
                return File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/" + faceName + ".ttf");
            }
        }

        static PdfGraphics()
        {
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new DejaVuFontResolver();
        }

        private readonly List<Action<XGraphics>> _actions = new List<Action<XGraphics>>();

        private static XSolidBrush ToBrush(Brush brush)
        {
            Color color = ((SolidBrush)brush).Color;
            return new XSolidBrush(XColor.FromArgb(color.A, color.R, color.G, color.B));
        }

        private static XFont ToFont(Font font)
        {
            // At 72 DPI a pixel is a point, so the size is used as given in either unit.
            return new XFont(font.Name, font.Size, (XFontStyleEx)(int)font.Style);
        }

        public void FillRectangle(Brush brush, RectangleF rect)
        {
            XSolidBrush xBrush = ToBrush(brush);
            _actions.Add(g => g.DrawRectangle(xBrush, rect.X, rect.Y, rect.Width, rect.Height));
        }

        /// <summary>The point is the text's top-left corner.</summary>
        public void DrawString(string text, Font font, Brush brush, PointF point)
        {
            XFont xFont = ToFont(font);
            XSolidBrush xBrush = ToBrush(brush);
            _actions.Add(g => g.DrawString(text ?? "", xFont, xBrush, point.X, point.Y, XStringFormats.TopLeft));
        }

        public void DrawString(string text, Font font, Brush brush, RectangleF layout)
        {
            DrawString(text, font, brush, layout.Location);
        }

        /// <summary>Draws what was recorded onto the page, above its content, and starts afresh.</summary>
        public void AddToPageForeground(PdfPage page, float dpiX, float dpiY)
        {
            using (XGraphics graphics = XGraphics.FromPdfPage(page.SharpPage, XGraphicsPdfPageOptions.Append))
            {
                graphics.ScaleTransform(72.0 / dpiX, 72.0 / dpiY);
                foreach (Action<XGraphics> action in _actions)
                    action(graphics);
            }
            _actions.Clear();
        }

        public void Dispose()
        {
            _actions.Clear();
        }
    }
}
