/*
 * Test helpers that build PDF bank statements and the movements, field formats and progress
 * callback the tests feed alongside them, then read PDFs back. Write draws the pages with PdfSharp
 * and saves them under a shared temp folder. Row builds one row in the layout Write expects. Pages
 * and TextOverFills read a PDF back with DevExpress and PdfPig, so a test can check both its text
 * and its drawing order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DevExpress.Pdf;
using LORVAVEX.PROCNASA.BackgroundTask;
using PdfSharp.Drawing;
using static LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.EntityLayer.PDFUtility.CLS_PDFUtility;

namespace LORVAVEX.MINETRA.Satelites.Tests
{
    /// <summary>Writes bank statements as a bank prints them, and the movements to look for in them.</summary>
    internal static class Statement
    {
        /// <summary>
        /// Created once when the class is first used; CreateDirectory does nothing if the folder
        /// already exists.
        /// </summary>
        public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "satelites-tests")).FullName;
        /// <summary>
        /// X positions of the four cells of a row; a row with more than four cells runs past this
        /// array and throws.
        /// </summary>
        private static readonly double[] Columns = { 50, 150, 300, 400 };

        /// <summary>Each page gets a header and its rows; a row's cells, split on '|', go in columns.</summary>
        public static string Write(params string[][] pages)
        {
            // Runs the static constructor of PdfGraphics before any drawing starts.
            RuntimeHelpers.RunClassConstructor(typeof(PdfGraphics).TypeHandle);
            PdfSharp.Pdf.PdfDocument document = new PdfSharp.Pdf.PdfDocument();
            XFont font = new XFont("Arial", 10);
            for (int p = 0; p < pages.Length; p++)
            {
                // Disposing the graphics finishes the page before the next one is added.
                using (XGraphics graphics = XGraphics.FromPdfPage(document.AddPage()))
                {
                    graphics.DrawString("ESTADO DE CUENTA pagina " + (p + 1), font, XBrushes.Black, 50, 50);
                    for (int r = 0; r < pages[p].Length; r++)
                    {
                        string[] cells = pages[p][r].Split('|');
                        for (int c = 0; c < cells.Length; c++)
                            graphics.DrawString(cells[c], font, XBrushes.Black, Columns[c], 100 + r * 20);
                    }
                }
            }
            // A new GUID name per call keeps statements written by different tests from
            // overwriting each other.
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".pdf");
            document.Save(path);
            return path;
        }

        public static string Row(string fecha, string importe, string concepto = "Deposito")
        {
            // Gives the four cells account, date, amount and concept, one for each entry of
            // Columns.
            return "0123456|" + fecha + "|" + importe + "|" + concepto;
        }

        /// <summary>Movements of account 0123456 from pairs of date and amount; numbered adds "No".</summary>
        public static DataTable Movements(bool numbered, params object[] values)
        {
            DataTable dt = new DataTable();
            if (numbered)
                dt.Columns.Add("No", typeof(int));
            dt.Columns.Add("CuentaOrigen", typeof(string));
            dt.Columns.Add("FechaMovimientoBanco", typeof(DateTime));
            dt.Columns.Add("Importe", typeof(decimal));
            // Values come in pairs, so an odd count fails on values[i + 1]. The date text is
            // parsed with the current culture.
            for (int i = 0; i < values.Length; i += 2)
            {
                object[] row = { "0123456", DateTime.Parse((string)values[i]), values[i + 1] };
                // With numbering, pair i/2 gets No i/2+1, so the pairs at 0, 2 and 4 get 1, 2 and
                // 3 ahead of the other cells.
                dt.Rows.Add(numbered ? new object[] { i / 2 + 1 }.Concat(row).ToArray() : row);
            }
            return dt;
        }

        public static List<Field> Fields()
        {
            return new List<Field>
            {
                new Field { Name = "FechaMovimientoBanco", Format = "dd/MM/yyyy", Type = "System.DateTime", Selected = true },
                new Field { Name = "Importe", Format = "#,##0.00", Type = "System.Decimal", Selected = true }
            };
        }

        public static CLS_BackgroundCallBack CallBack(List<CLS_BackgroundResponseInfo> events)
        {
            CLS_BackgroundCallBack callBack = new CLS_BackgroundCallBack();
            // Each Response the task raises is appended to the caller's list, in the order it
            // arrives.
            callBack.Response += (sender, info) => events.Add(info);
            return callBack;
        }

        /// <summary>Whether a page's last text is drawn after its last filled rectangle, so that no fill covers it.</summary>
        public static bool TextOverFills(string path, int page)
        {
            using (UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(path))
            {
                List<string> operators = document.GetPage(page).Operations.Select(o => o.Operator).ToList();
                // "re" appends a rectangle and "BT" begins text. A page without rectangles gives
                // −1 and so counts as passing, while a page without text always fails.
                return operators.LastIndexOf("re") < operators.LastIndexOf("BT");
            }
        }

        /// <summary>The text of each page of a PDF.</summary>
        public static List<string> Pages(string path)
        {
            using (PdfDocumentProcessor processor = new PdfDocumentProcessor())
            {
                processor.LoadDocument(path);
                // GetPageText takes 1-based page numbers, so the range starts at 1 and covers
                // every page.
                return Enumerable.Range(1, processor.Document.Pages.Count).Select(processor.GetPageText).ToList();
            }
        }
    }
}
