// Stand-in for DevExpress's PDF document processor (DevExpress.Pdf), which no registry here
// serves: a document's pages, kept on a PDFsharp document.
using System.Collections.Generic;

namespace DevExpress.Pdf
{
    public class PdfDocument
    {
        internal PdfDocument(PdfDocumentProcessor owner)
        {
            Pages = new PdfPageCollection(owner);
        }

        public PdfPageCollection Pages { get; }
    }

    public class PdfPage
    {
        internal PdfPage(PdfDocumentProcessor owner, PdfSharp.Pdf.PdfPage page)
        {
            Owner = owner;
            SharpPage = page;
        }

        internal PdfDocumentProcessor Owner { get; }
        internal PdfSharp.Pdf.PdfPage SharpPage { get; }

        public PdfRectangle CropBox
        {
            get
            {
                // Without a crop box of its own the page is cropped to its media box.
                PdfSharp.Pdf.PdfRectangle box = SharpPage.CropBox.IsZero ? SharpPage.MediaBox : SharpPage.CropBox;
                return new PdfRectangle { Width = box.Width, Height = box.Height };
            }
        }
    }

    public class PdfPageCollection
    {
        private readonly PdfDocumentProcessor _owner;
        internal readonly List<PdfPage> Items = new List<PdfPage>();

        internal PdfPageCollection(PdfDocumentProcessor owner)
        {
            _owner = owner;
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public PdfPage this[int index]
        {
            get { return Items[index]; }
        }

        /// <summary>Adds a copy of a page of another processor's document.</summary>
        public void Add(PdfPage page)
        {
            PdfSharp.Pdf.PdfPage imported = _owner.SharpDocument.AddPage(page.Owner.ImportablePage(page));
            Items.Add(new PdfPage(_owner, imported));
        }
    }
}
