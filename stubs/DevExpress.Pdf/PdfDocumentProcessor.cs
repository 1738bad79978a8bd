// Stand-in for DevExpress's PDF document processor (DevExpress.Pdf), which no registry here
// serves. Written from its callers in ContaNetCore: text is read with PdfPig, pages are imported,
// drawn on, deleted and saved with PDFsharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.Content;

namespace DevExpress.Pdf
{
    public class PdfDocumentProcessor : IDisposable
    {
        /// <summary>A printed line: every hit on it shares its Top and Height.</summary>
        private class TextLine
        {
            public double Top;
            public double Height;
            public string Text;
            // One entry per character of Text; null where a space was put between apart letters.
            public List<Letter> Letters = new List<Letter>();
        }

        private byte[] _bytes;
        private UglyToad.PdfPig.PdfDocument _text;
        private PdfSharp.Pdf.PdfDocument _import;
        private string _createdPath;
        private readonly Dictionary<int, List<TextLine>> _lines = new Dictionary<int, List<TextLine>>();
        private string _searchText;
        private List<PdfTextSearchResults> _hits;
        private int _nextHit;
        private IEnumerator<PdfPageWord> _words;

        internal PdfSharp.Pdf.PdfDocument SharpDocument { get; private set; }
        public PdfDocument Document { get; private set; }

        public void LoadDocument(string path)
        {
            CloseDocument();
            _bytes = File.ReadAllBytes(path);
            _text = UglyToad.PdfPig.PdfDocument.Open(_bytes);
            SharpDocument = PdfReader.Open(new MemoryStream(_bytes), PdfDocumentOpenMode.Modify);
            Document = new PdfDocument(this);
            foreach (PdfSharp.Pdf.PdfPage page in SharpDocument.Pages)
                Document.Pages.Items.Add(new PdfPage(this, page));
        }

        /// <summary>Starts an empty document that is written to path on CloseDocument or Dispose.</summary>
        public void CreateEmptyDocument(string path)
        {
            CloseDocument();
            SharpDocument = new PdfSharp.Pdf.PdfDocument();
            Document = new PdfDocument(this);
            _createdPath = path;
        }

        internal PdfSharp.Pdf.PdfPage ImportablePage(PdfPage page)
        {
            // PDFsharp copies pages only out of a document opened for import.
            if (_import == null)
                _import = PdfReader.Open(new MemoryStream(_bytes), PdfDocumentOpenMode.Import);
            return _import.Pages[Document.Pages.Items.IndexOf(page)];
        }

        private List<TextLine> Lines(int pageNumber)
        {
            List<TextLine> lines;
            if (_lines.TryGetValue(pageNumber, out lines))
                return lines;
            lines = new List<TextLine>();
            if (_text != null && pageNumber >= 1 && pageNumber <= _text.NumberOfPages)
            {
                var rows = _text.GetPage(pageNumber).Letters.Where(l => !string.IsNullOrEmpty(l.Value))
                    .GroupBy(l => Math.Round(l.StartBaseLine.Y, 1)).OrderByDescending(g => g.Key);
                foreach (var row in rows)
                {
                    // The box comes from the baseline and font size, so it is the same for the
                    // whole line whatever the glyphs' own outlines.
                    double size = row.Max(l => l.PointSize);
                    TextLine line = new TextLine { Top = row.Key + size * 0.8, Height = size };
                    StringBuilder text = new StringBuilder();
                    Letter previous = null;
                    foreach (Letter letter in row.OrderBy(l => l.StartBaseLine.X))
                    {
                        if (previous != null && !string.IsNullOrWhiteSpace(previous.Value) && !string.IsNullOrWhiteSpace(letter.Value)
                            && letter.StartBaseLine.X - previous.EndBaseLine.X > size * 0.15)
                        {
                            text.Append(' ');
                            line.Letters.Add(null);
                        }
                        foreach (char c in letter.Value)
                        {
                            text.Append(c);
                            line.Letters.Add(letter);
                        }
                        previous = letter;
                    }
                    line.Text = text.ToString();
                    lines.Add(line);
                }
            }
            _lines[pageNumber] = lines;
            return lines;
        }

        /// <summary>The page's text lines joined by "\r\n"; "" for a page that isn't there.</summary>
        public string GetPageText(int pageNumber)
        {
            return string.Join("\r\n", Lines(pageNumber).Select(l => l.Text));
        }

        /// <summary>
        /// Case-insensitive; each call returns the next hit after the previous one. Once no hit is
        /// left the status is Finished (NotFound when there was none) and the next call starts over.
        /// </summary>
        public PdfTextSearchResults FindText(string text)
        {
            return FindText(text, new PdfTextSearchParameters());
        }

        /// <summary>
        /// As FindText(text), case-sensitive on request. With WholeWords a hit is no part of a
        /// longer word or number: the characters beside it are no letters, digits, commas or dots.
        /// </summary>
        public PdfTextSearchResults FindText(string text, PdfTextSearchParameters parameters)
        {
            StringComparison comparison = parameters.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (text != _searchText)
            {
                _searchText = text;
                _hits = new List<PdfTextSearchResults>();
                _nextHit = 0;
                for (int page = 1; _text != null && page <= _text.NumberOfPages; page++)
                {
                    foreach (TextLine line in Lines(page))
                    {
                        for (int index = line.Text.IndexOf(text, comparison); index >= 0 && text.Length > 0;
                             index = line.Text.IndexOf(text, index + text.Length, comparison))
                        {
                            if (parameters.WholeWords && (InWord(line.Text, index - 1) || InWord(line.Text, index + text.Length)))
                                continue;
                            List<Letter> letters = line.Letters.GetRange(index, text.Length).Where(l => l != null).ToList();
                            double left = letters.First().StartBaseLine.X;
                            _hits.Add(new PdfTextSearchResults
                            {
                                Status = PdfTextSearchStatus.Found,
                                PageNumber = page,
                                Rectangles = { new PdfOrientedRectangle { Left = left, Top = line.Top, Width = letters.Last().EndBaseLine.X - left, Height = line.Height } }
                            });
                        }
                    }
                }
            }
            if (_nextHit < _hits.Count)
                return _hits[_nextHit++];
            _searchText = null;
            return new PdfTextSearchResults { Status = _hits.Count == 0 ? PdfTextSearchStatus.NotFound : PdfTextSearchStatus.Finished };
        }

        private static bool InWord(string text, int index)
        {
            return index >= 0 && index < text.Length && (char.IsLetterOrDigit(text[index]) || text[index] == ',' || text[index] == '.');
        }

        /// <summary>
        /// The characters of the line through the start's y whose boxes overlap the x-range between
        /// the two positions. Spaces have no box.
        /// </summary>
        public string GetText(PdfDocumentPosition startPosition, PdfDocumentPosition endPosition)
        {
            double y = startPosition.Point.Y;
            double x1 = Math.Min(startPosition.Point.X, endPosition.Point.X);
            double x2 = Math.Max(startPosition.Point.X, endPosition.Point.X);
            TextLine line = Lines(startPosition.PageNumber)
                .Where(l => y >= l.Top - l.Height - 0.5 && y <= l.Top + 0.5)
                .OrderBy(l => Math.Abs(y - (l.Top - l.Height))).FirstOrDefault();
            if (line == null)
                return "";
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < line.Text.Length; i++)
            {
                Letter letter = line.Letters[i];
                if (letter != null && !char.IsWhiteSpace(line.Text[i]) && letter.EndBaseLine.X > x1 && letter.StartBaseLine.X < x2)
                    text.Append(line.Text[i]);
            }
            return text.ToString();
        }

        /// <summary>The document's words in reading order; null after the last one.</summary>
        public PdfPageWord NextWord()
        {
            if (_words == null)
                _words = Enumerable.Range(1, _text == null ? 0 : _text.NumberOfPages)
                    .SelectMany(page => _text.GetPage(page).GetWords().Select(word => new PdfPageWord
                    {
                        PageNumber = page,
                        Rectangles = { new PdfOrientedRectangle { Left = word.BoundingBox.Left, Top = word.BoundingBox.Top, Width = word.BoundingBox.Width, Height = word.BoundingBox.Height } },
                        Segments = { new PdfWordSegment { Text = word.Text } }
                    })).GetEnumerator();
            return _words.MoveNext() ? _words.Current : null;
        }

        public PdfGraphics CreateGraphics()
        {
            return new PdfGraphics();
        }

        /// <summary>Removes a page; pageNumber starts at 1.</summary>
        public void DeletePage(int pageNumber)
        {
            SharpDocument.Pages.RemoveAt(pageNumber - 1);
            Document.Pages.Items.RemoveAt(pageNumber - 1);
        }

        public void SaveDocument(string path)
        {
            if (SharpDocument.PageCount > 0)
            {
                SharpDocument.Save(path);
                return;
            }
            // PDFsharp saves no document without pages: write a catalog with an empty page tree.
            string[] objects = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [] /Count 0 >>" };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 3\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size 3 /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        }

        public void CloseDocument()
        {
            if (_createdPath != null)
                SaveDocument(_createdPath);
            _createdPath = null;
            _text?.Dispose();
            _text = null;
            _import = null;
            SharpDocument = null;
            Document = null;
            _lines.Clear();
            _searchText = null;
            _words = null;
        }

        public void Dispose()
        {
            CloseDocument();
        }
    }
}
