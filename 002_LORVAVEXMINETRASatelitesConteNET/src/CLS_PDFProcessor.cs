/*
 * Finds the values of each lookup-table row in a PDF with DevExpress text search, then draws marks
 * over the matches in a copy of the document. SearchData and FindDataTable format every field
 * value and take its hits from a per-file cache kept through ResultsInfo, or else search the page
 * text. When there are several fields they keep only hits that share a line, then narrow them
 * further by measuring the text around each hit. Both leave the outcome in the public
 * PDFSearchResults list, one entry per kept hit tagged with the row's "No" value, and SearchData
 * also fills dtSearches. Both MarkPDF overloads read that list, so a search must first run on the
 * same instance; they draw text, bands, lines or fills and save the document to a new path.
 * Progress and the end of a run are reported through a CLS_BackgroundCallBack as SHOWSPLASH,
 * FINISHED or ERROR events.
 */
using DevExpress.Pdf;
using LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.EntityLayer.PDFUtility;
using LORVAVEX.PROCNASA.BackgroundTask;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using static LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.EntityLayer.PDFUtility.CLS_PDFUtility;

namespace LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.BusinessLayer.PDFUtility
{
    /// <summary>
    /// Holds the state of one search-and-mark run: a search fills PDFSearchResults and dtSearches,
    /// and the marking methods read them later, so one instance serves one document at a time.
    /// </summary>
    public class CLS_PDFProcessor
    {
        /// <summary>
        /// Replaced by each SearchData or FindDataTable call. ItIsValid is true on an entry only
        /// when its lookup row kept exactly one hit, and the marking methods draw only valid
        /// entries.
        /// </summary>
        public List<CLS_PDFSearchResult_Info> PDFSearchResults;
        /// <summary>
        /// The DataTable overload of MarkPDF appends the saved file here, and nothing in the class
        /// assigns the list, so the caller sets it before that call.
        /// </summary>
        public List<string> ListFiles { get; set; }
        /// <summary>
        /// Builds the empty result table up front, because SearchData clears its rows and adds to
        /// them without checking that the table exists.
        /// </summary>
        public CLS_PDFProcessor()
        {
            try
            {
                CreateResultTable();
            }
            catch (Exception e)
            {
                // Every method here wraps failures the same way: a new Exception whose message is
                // the method name plus the inner message, without the inner exception.
                throw new Exception("CLS_PDFProcessor: " + e.Message);
            }
        }

        #region "Variables públicas"
        /// <summary>
        /// SearchData fills this table with a row (Id, Page, Top, Left, Width, Height) for each
        /// result it keeps.
        /// </summary>
        private DataTable _dtSearches;
        public DataTable dtSearches
        {
            get { return _dtSearches; }
            set { _dtSearches = value; }
        }

        /// <summary>
        /// Only FindDataTable reads this property; SearchData and both MarkPDF overloads report
        /// through the callback passed to them, which hides it.
        /// </summary>
        public CLS_BackgroundCallBack CallBack { get; set; }
        #endregion

        #region "Métodos Privados"
        /// <summary>
        /// Column order matters: SearchData adds rows by position as Id, Page, Top, Left, Width,
        /// Height.
        /// </summary>
        private void CreateResultTable()
        {
            try
            {
                _dtSearches = new DataTable();
                _dtSearches.Columns.Add("Id", typeof(int));
                _dtSearches.Columns.Add("Page", typeof(int));
                _dtSearches.Columns.Add("Top", typeof(float));
                _dtSearches.Columns.Add("Left", typeof(float));
                _dtSearches.Columns.Add("Width", typeof(float));
                _dtSearches.Columns.Add("Height", typeof(float));
            }
            catch (Exception e)
            {
                throw new Exception("CreateResultTable: " + e.Message);
            }
        }

        /// <summary>
        /// Maps 1 to 12 onto upper-case month names, so 3 gives "MARZO". Any other number falls
        /// outside the array, and the IndexOutOfRangeException comes back wrapped with the
        /// "GetMonthName:" prefix.
        /// </summary>
        private string GetMonthName(int NumMonth)
        {
            try
            {
                string[] Months = new string[] { "ENERO", "FEBRERO", "MARZO", "ABRIL", "MAYO", "JUNIO",
                                              "JULIO", "AGOSTO", "SEPTIEMBRE", "OCTUBRE", "NOVIEMBRE", "DICIEMBRE"};
                // The array is zero-based while months start at 1, hence the minus one.
                return Months[NumMonth - 1];
            }
            catch (Exception e)
            {
                throw new Exception("GetMonthName: " + e.Message);
            }
        }
        #endregion

        /// <summary>
        /// Searches the PDF at filePath for every row of LookUpTable and returns dtSearches. For
        /// each row it gathers hits for all Fields and filters them by line, then by key field or
        /// row mode. It stores the kept hits both in PDFSearchResults and as table rows.
        /// </summary>
        public DataTable SearchData(CLS_BackgroundCallBack CallBack, DataTable LookUpTable, List<Field> Fields,
                                    string keyFieldName, bool isRow, string filePath)
        {
            try
            {
                // The splash event goes out before the PDF is loaded, so the caller shows progress
                // even while a large file loads.
                CallBack.FireEvent(new CLS_BackgroundResponseInfo { StepCustom = "SHOWSPLASH", MssgGral = "Por favor, espere un momento", MssgDet = "Obteniendo información" });

                // The name without its extension is the cache key for ResultsInfo. For
                // "Report.pdf" or "Report.PDF" the key is "Report", so both spellings share one
                // cache.
                string fileName = new FileInfo(filePath).Name.Replace(".pdf", "").Replace(".PDF", "");

                using (PdfDocumentProcessor documentProcessor = new PdfDocumentProcessor())
                {
                    // Case-insensitive, whole-word search. The same parameters object is reused
                    // for every value, and SearchText also leaves it unchanged.
                    PdfTextSearchParameters textSearchParameters = new PdfTextSearchParameters();
                    textSearchParameters.CaseSensitive = false;
                    textSearchParameters.WholeWords = true;
                    documentProcessor.LoadDocument(filePath);
                    int contador = 0;

                    // Results from any earlier search are dropped, so the list and the table
                    // describe only this file and this lookup table.
                    PDFSearchResults = new List<CLS_PDFSearchResult_Info>();
                    _dtSearches.Rows.Clear();
                    // Loads the cache of earlier hits for this file. Hits found below are added to
                    // it, and the whole cache is saved only after every row succeeds.
                    var resultData = ResultsInfo.LoadConfig(fileName);

                    foreach (DataRow LookUpTableRow in LookUpTable.Rows)
                    {
                        try
                        {

                            // The counter is zero-based and shown plus one, so for ten rows the
                            // messages run from "Buscando 1 de 10" to "Buscando 10 de 10".
                            CallBack.FireEvent(new CLS_BackgroundResponseInfo { StepCustom = "SHOWSPLASH", MssgGral = "Por favor, espere un momento", MssgDet = $"Buscando {contador + 1} de {LookUpTable.Rows.Count}" });
                            List<Result> searchResults = new List<Result>();

                            foreach (Field FieldItem in Fields)
                            {
                                // The cell is converted to text and passed through GetFormat with
                                // the field's Format and Type, so the searched string is the
                                // formatted value, not the raw cell.
                                string word = GetFormat(Convert.ToString(LookUpTableRow[FieldItem.Name]), FieldItem.Format, FieldItem.Type);
                                // Cache entries are matched on the formatted value alone, not on
                                // the field. Two fields that format to the same text share their
                                // cached hits.
                                var cachedResults = resultData.Results.FindAll(x => x.Value == word);

                                // Only a cache miss opens a page search. A value with no hits adds
                                // nothing to the cache, so it is searched again on every run.
                                if (cachedResults == null || cachedResults.Count <= 0)
                                {
                                    // Called with an empty field name, so the name is stamped onto
                                    // each hit in the loop below before the hits join the row's
                                    // list.
                                    var newResults = SearchText(documentProcessor, word, textSearchParameters, "");

                                    foreach (var data in newResults)
                                    {
                                        data.FieldName = FieldItem.Name;
                                        // The cached copy gets Id 0 and ItIsValid true. It stores
                                        // only value and geometry and carries no row or field.
                                        resultData.Results.Add(new CLS_PDFSearchResult_Info { Id = 0, Page = data.Page, Value = data.Value, Top = data.Top, Left = data.Left, Width = data.Width, Height = data.Height, ItIsValid = true });
                                    }
                                    searchResults.AddRange(newResults);
                                }
                                else
                                {
                                    // Cached hits are rebuilt as Result objects under the current
                                    // field's name, so the filters below treat them exactly like
                                    // fresh hits.
                                    foreach (var data in cachedResults)
                                    {
                                        searchResults.Add(new Result
                                        {
                                            Page = data.Page,
                                            Top = data.Top,
                                            Left = data.Left,
                                            Width = data.Width,
                                            Height = data.Height,
                                            FieldName = FieldItem.Name,
                                            Value = data.Value
                                        });
                                    }

                                }
                            }

                            // Groups the hits by exact Top and page, meaning one text line. With a
                            // single field every line is kept.
                            var validItems = searchResults.GroupBy(x => new { x.Top, x.Page })
                                .Select(g => new { g.Key.Top, g.Key.Page }).ToList();

                            // With several fields a line counts only if it holds two or more hits.
                            // Example: Amount found at Top 500 on page 1 and at Top 300 on page 2,
                            // and Date found at Top 500 on page 1; only (500, 1) survives, with
                            // both of its hits.
                            if (Fields.Count > 1) validItems = searchResults.GroupBy(x => new { x.Top, x.Page })
                                    .Where(g => g.Count() > 1).Select(g => new { g.Key.Top, g.Key.Page }).ToList();


                            List<Result> finalResults = new List<Result>();
                            // When no line qualifies, the row adds nothing to the list or the
                            // table.
                            if (validItems != null && validItems.Count > 0)
                            {
                                // Each group's hits are gathered in group order, and since the
                                // keys are distinct, no hit is added twice.
                                foreach (var item in validItems) { finalResults.AddRange(searchResults.Where(g => g.Top == item.Top && g.Page == item.Page).ToList()); }
                                searchResults = finalResults;

                                // A blank key field or "Solo Fila" selects row mode, where the
                                // line as a whole is the match. Any other value names the field
                                // whose hit is kept.
                                if (string.IsNullOrWhiteSpace(keyFieldName) || keyFieldName == "Solo Fila")
                                {
                                    // A lone hit skips the width check and is kept as it is.
                                    if (searchResults.Count > 1)
                                    {
                                        List<Result> searchResultsNew = new List<Result>(); //Resultados nuevos
                                        foreach (Result result in searchResults)
                                        {
                                            // Both points sit at the same height, Top minus
                                            // Height, and reach 2 units beyond each side of the
                                            // hit, so GetText reads the text across a slightly
                                            // widened band of the hit.
                                            var pos1 = new PdfDocumentPosition(result.Page, new PdfPoint(result.Left - 2, result.Top - result.Height));
                                            var pos2 = new PdfDocumentPosition(result.Page, new PdfPoint(result.Left + result.Width + 2, result.Top - result.Height));
                                            string val = documentProcessor.GetText(pos1, pos2);
                                            val = val.Replace("\n", "").Replace("\r", "");

                                            // Keeps a hit only when the band holds exactly the
                                            // searched text. Example: for "1500", a band reading
                                            // "1500" has 4 characters and passes, while "$1500"
                                            // has 5 and is dropped.
                                            if (val.Length == result.Value.Length)
                                            {
                                                searchResultsNew.Add(result);
                                            }
                                        }

                                        // If no hit passes the check, searchResults keeps the
                                        // line-filtered list from above.
                                        if (searchResultsNew != null && searchResultsNew.Count > 0)
                                        {
                                            foreach (var result in searchResultsNew)
                                            {
                                                // Lists the lines where two or more hits passed the
                                                // width check. The grouping depends only on
                                                // searchResultsNew, so each pass of the outer loop
                                                // rebuilds the same list.
                                                var searchsTemps = searchResultsNew.GroupBy(x => new { x.Top, x.Page })
                                                    .Where(g => g.Count() > 1).Select(g => new { g.Key.Top, g.Key.Page }).ToList();

                                                searchResults = new List<Result>();
                                                // Keeps the first hit of each such line, so a row
                                                // matched on one line yields a single result. A line
                                                // with only one passing hit is dropped.
                                                foreach (var searchTemp in searchsTemps) { var res = searchResultsNew.FindAll(x => x.Page == searchTemp.Page && x.Top == searchTemp.Top); searchResults.Add(res[0]); }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    //filtrar por campo.                     
                                    searchResults = searchResults.FindAll(x => x.FieldName == keyFieldName);

                                    List<Result> searchResultsNew = new List<Result>(); //Resultados nuevos
                                    foreach (Result result in searchResults)
                                    {
                                        var pos1 = new PdfDocumentPosition(result.Page, new PdfPoint(result.Left - 2, result.Top - result.Height));
                                        var pos2 = new PdfDocumentPosition(result.Page, new PdfPoint(result.Left + result.Width + 2, result.Top - result.Height));
                                        string val = documentProcessor.GetText(pos1, pos2);
                                        // Dashes, commas and dots are removed from the page text,
                                        // and commas and dots from the value, before the lengths
                                        // are compared. Example: the value "1,500.00" becomes 6
                                        // characters, and a band reading "-1,500.00" also becomes
                                        // 6, so the hit is kept.
                                        val = val.Replace("\n", "").Replace("\r", "").Replace("-", "").Replace(",", "").Replace(".", "");
                                        if (val.Length == result.Value.Replace(",", "").Replace(".", "").Length)
                                        {
                                            searchResultsNew.Add(result);
                                        }
                                    }
                                    // Hits that fail the check are dropped, so the row may end
                                    // with no result.
                                    searchResults = searchResultsNew;
                                }

                                foreach (Result FieldItem in searchResults)
                                {
                                    // When a row keeps two or more hits, all of its entries are
                                    // marked invalid, so the marking methods skip that row.
                                    PDFSearchResults.Add(new CLS_PDFSearchResult_Info
                                    {
                                        Id = Convert.ToInt32(LookUpTableRow["No"]),
                                        Page = FieldItem.Page,
                                        Top = FieldItem.Top,
                                        Left = FieldItem.Left,
                                        Height = FieldItem.Height,
                                        Width = FieldItem.Width,
                                        ItIsValid = searchResults.Count <= 1
                                    });
                                    // Values are added in the column order set in
                                    // CreateResultTable. The row's "No" column must convert to an
                                    // int.
                                    _dtSearches.Rows.Add(Convert.ToInt32(LookUpTableRow["No"]), FieldItem.Page, FieldItem.Top, FieldItem.Left, FieldItem.Width, FieldItem.Height);
                                }
                            }
                            // The counter only feeds the progress message.
                            contador++;
                        }
                        catch (Exception e)
                        {
                            // The failure is printed, then rethrown, which ends the whole search;
                            // the cache is not saved for that run.
                            Console.WriteLine(e.Message);
                            throw new Exception(e.Message);
                        }
                    }

                    // Sorts the entries by page and then by rising Top. The returned table keeps
                    // lookup-row order.
                    PDFSearchResults = PDFSearchResults.OrderBy(x => x.Page).ThenBy(x => x.Top).ToList();
                    // The cache is written back under the file-name key, including every hit found
                    // in this run.
                    ResultsInfo.SaveConfig(resultData, fileName);
                }

                // The returned table is the same object as dtSearches, not a copy.
                return _dtSearches;              
            }
            catch (Exception e)
            {
                throw new Exception("SearchData: " + e.Message);
            }
        }

        /// <summary>
        /// Collects every occurrence of text in the document by calling FindText repeatedly. The
        /// loop ends at the first status other than Found. Each hit is recorded by its first
        /// rectangle only, so for a hit spread over several rectangles, the first one gives the
        /// position.
        /// </summary>
        private List<Result> SearchText(PdfDocumentProcessor documentProcessor, string text, PdfTextSearchParameters textSearchParameters, string FieldName = "")
        {
            try
            {
                List<Result> searchResults = new List<Result>();
                PdfTextSearchResults textSearchResults = null;

                do
                {
                    // The caller's options ask for whole words, so a value inside a longer number
                    // or word is no hit.
                    textSearchResults = documentProcessor.FindText(text, textSearchParameters);
                    // Only a Found status adds a hit; the final call, which ends the loop, adds
                    // nothing.
                    if (textSearchResults.Status == PdfTextSearchStatus.Found)
                    {
                        searchResults.Add(new Result
                        {
                            FieldName = FieldName,
                            Value = text,
                            Page = textSearchResults.PageNumber,
                            Top = textSearchResults.Rectangles[0].Top,
                            Left = textSearchResults.Rectangles[0].Left,
                            Width = textSearchResults.Rectangles[0].Width,
                            Height = textSearchResults.Rectangles[0].Height
                        });
                    }
                } while (textSearchResults.Status == PdfTextSearchStatus.Found);
                return searchResults;
            }
            catch (Exception e)
            {
                throw new Exception("SearchText: " + e.Message);
            }
        }

        /// <summary>
        /// Works like SearchData, with the line and width filtering moved into ValidateSearches. It
        /// fills only PDFSearchResults, not dtSearches, and it numbers the results through
        /// SortResults when no row is ambiguous.
        /// </summary>
        public void FindDataTable(DataTable LookUpTable, List<Field> Fields, string keyFieldName, bool isRow, string filePath)
        {
            try
            {
                // Reports through the CallBack property, which the caller must set before calling.
                CallBack.FireEvent(new CLS_BackgroundResponseInfo { StepCustom = "SHOWSPLASH", MssgGral = "Por favor, espere un momento", MssgDet = "Obteniendo información" });
                string fileName = new FileInfo(filePath).Name.Replace(".pdf", "").Replace(".PDF", "");

                PDFSearchResults = new List<CLS_PDFSearchResult_Info>();
                using (PdfDocumentProcessor documentProcessor = new PdfDocumentProcessor())
                {
                    PdfTextSearchParameters textSearchParameters = new PdfTextSearchParameters();
                    textSearchParameters.CaseSensitive = false;
                    textSearchParameters.WholeWords = true;
                    documentProcessor.LoadDocument(filePath);
                    int contador = 0;
                    // Same file-name-keyed cache as in SearchData; new hits join it and it is
                    // saved after the loop.
                    ResultsInfo resultData = ResultsInfo.LoadConfig(fileName);

                    foreach (DataRow row in LookUpTable.Rows)
                    {
                        try
                        {
                            CallBack.FireEvent(new CLS_BackgroundResponseInfo { StepCustom = "SHOWSPLASH", MssgGral = "Por favor, espere un momento", MssgDet = $"Buscando {contador + 1} de {LookUpTable.Rows.Count}" });
                            List<Result> searchResults = new List<Result>();

                            foreach (Field field in Fields)
                            {
                                // The value is formatted with GetFormat exactly as in SearchData,
                                // so both methods share cache entries.
                                string word = GetFormat(Convert.ToString(row[field.Name]), field.Format, field.Type);

                                // Cache lookup by formatted value only; hits from any field with
                                // the same text are reused under this field's name.
                                var cachedResults = resultData.Results.FindAll(x => x.Value == word);
                                if (cachedResults != null && cachedResults.Count > 0)
                                {
                                    foreach (var search in cachedResults)
                                    {
                                        searchResults.Add(new Result
                                        {
                                            Page = search.Page,
                                            Top = search.Top,
                                            Left = search.Left,
                                            Width = search.Width,
                                            Height = search.Height,
                                            FieldName = field.Name,
                                            Value = search.Value
                                        });
                                    }
                                }
                                else
                                {
                                    // New hits are added to the cache, which is saved after the loop.
                                    var newResults = SearchText(documentProcessor, word, textSearchParameters, field.Name);
                                    foreach (var data in newResults)
                                        resultData.Results.Add(new CLS_PDFSearchResult_Info { Id = 0, Page = data.Page, Value = data.Value, Top = data.Top, Left = data.Left, Width = data.Width, Height = data.Height, ItIsValid = true });
                                    searchResults.AddRange(newResults);
                                }
                            }

                            // Applies the line grouping, the key-field or row choice and the width
                            // check in one call, and returns an empty list when nothing qualifies.
                            searchResults = ValidateSearches(searchResults, documentProcessor, Fields, keyFieldName);

                            if (searchResults != null && searchResults.Count > 0)
                            {
                                foreach (Result FieldItem in searchResults)
                                {
                                    PDFSearchResults.Add(new CLS_PDFSearchResult_Info
                                    {
                                        Id = Convert.ToInt32(row["No"]),
                                        Page = FieldItem.Page,
                                        Top = FieldItem.Top,
                                        Left = FieldItem.Left,
                                        Height = FieldItem.Height,
                                        Width = FieldItem.Width,
                                        ItIsValid = searchResults.Count <= 1
                                    });
                                }
                            }
                            contador++;
                        }
                        catch (Exception e)
                        {
                            // Printed and rethrown without its "SearchData:" prefix; the outer
                            // handler adds that prefix.
                            Console.WriteLine(e.Message);
                            throw new Exception(e.Message);
                        }
                    }

                    // Order numbers are assigned only when every row resolved to a single hit.
                    // Otherwise the entries keep their default Order.
                    if (PDFSearchResults.FindAll(x => x.ItIsValid == false).Count == 0) this.SortResults();
                    ResultsInfo.SaveConfig(resultData, fileName);
                    // Closes the document explicitly before the using block disposes the
                    // processor.
                    documentProcessor.CloseDocument();
                }
            }
            catch (Exception e)
            {
                throw new Exception("SearchData: " + e.Message);
            }
        }

        /// <summary>
        /// Narrows one row's hits in three steps: keep lines holding two or more hits when there
        /// are several fields, keep only the key field's hits when a key is named, and run
        /// EvaluateSearches when more than one hit is left.
        /// </summary>
        private List<Result> ValidateSearches(List<Result> results, PdfDocumentProcessor documentProcessor, List<Field> Fields, string keyFieldName)
        {
            try
            {
                // With one field every distinct line qualifies; the next statement replaces this
                // list when there are more fields.
                var validItems = results.GroupBy(x => new { x.Top, x.Page })
                                                  .Select(g => new { g.Key.Top, g.Key.Page }).ToList();

                if (Fields.Count > 1) validItems = results.GroupBy(x => new { x.Top, x.Page })
                     .Where(g => g.Count() > 1).Select(g => new { g.Key.Top, g.Key.Page }).ToList();

                List<Result> finalResults = new List<Result>();
                // When no line qualifies, the row gets an empty list, never null.
                if (validItems != null && validItems.Count > 0)
                {
                    foreach (var item in validItems) { finalResults.AddRange(results.Where(g => g.Top == item.Top && g.Page == item.Page).ToList()); }
                    results = finalResults;

                    // A named key field drops every other field's hits, so EvaluateSearches runs
                    // on key-field hits only.
                    if (!string.IsNullOrWhiteSpace(keyFieldName) && keyFieldName != "Solo Fila")
                    {
                        results = results.FindAll(x => x.FieldName == keyFieldName);
                    }

                    // A single remaining hit is returned without a width check. Row mode is passed
                    // on as the same blank or "Solo Fila" test.
                    if (results.Count > 1)
                        results = this.EvaluateSearches(documentProcessor, results, string.IsNullOrWhiteSpace(keyFieldName) || keyFieldName == "Solo Fila");

                    return results;
                }
                else
                    return new List<Result>();
            }
            catch (Exception e)
            {
                throw new Exception("ValidateSearches: " + e.Message);
            }
        }

        /// <summary>
        /// Drops hits whose surrounding band holds more text than the value itself. In row mode it
        /// then keeps the first survivor of each line that still has two or more. Unlike the
        /// key-field branch of SearchData, it strips no punctuation before comparing.
        /// </summary>
        private List<Result> EvaluateSearches(PdfDocumentProcessor DocumentProcessor, List<Result> SearchResults, bool ItsRow)
        {
            try
            {
                List<Result> searchResults = new List<Result>();
                foreach (Result result in SearchResults)
                {
                    // Same band as in SearchData: at Top minus Height, from 2 units left of the
                    // hit to 2 units past its right edge.
                    var pos1 = new PdfDocumentPosition(result.Page, new PdfPoint(result.Left - 2, result.Top - result.Height));
                    var pos2 = new PdfDocumentPosition(result.Page, new PdfPoint(result.Left + result.Width + 2, result.Top - result.Height));
                    string val = DocumentProcessor.GetText(pos1, pos2);
                    val = val.Replace("\n", "").Replace("\r", "");
                    // Line breaks are removed before counting, so text wrapping inside the band
                    // does not change the length.
                    if (val.Length == result.Value.Length) searchResults.Add(result);
                }

                // Outside row mode the width-checked list is returned as it stands.
                if (ItsRow)
                {
                    var data = searchResults;

                    if (data != null && data.Count > 0)
                    {
                        foreach (var temp in data)
                        {
                            // Lines with two or more surviving hits; the result depends only on
                            // data, so each pass of the outer loop rebuilds the same list.
                            var validItems = data.GroupBy(x => new { x.Top, x.Page })
                                .Where(g => g.Count() > 1).Select(g => new { g.Key.Top, g.Key.Page }).ToList();

                            searchResults = new List<Result>();
                            // One hit per such line, the first found. Lines with a single survivor
                            // are left out, so row mode can end empty.
                            foreach (var validItem in validItems) { var res = data.FindAll(x => x.Page == validItem.Page && x.Top == validItem.Top); searchResults.Add(res[0]); }
                        }
                    }
                }

                return searchResults;
            }
            catch (Exception e)
            {
                throw new Exception("EvaluateSearches: " + e.Message);
            }
        }

        /// <summary>
        /// Numbers the valid entries from 1 in reading order: page by page from the lowest to the
        /// highest page with a result, and within a page from the largest Top down. The numbers are
        /// written into the entry objects themselves, so PDFSearchResults sees them without being
        /// reordered.
        /// </summary>
        private void SortResults()
        {
            try
            {
                List<CLS_PDFSearchResult_Info> results = PDFSearchResults.FindAll(x => x.ItIsValid);
                if (results != null && results.Count > 0)
                {
                    // This sorted copy only feeds Min and Max; the page loop sorts each page
                    // again.
                    results = results.OrderBy(l => l.Page).ThenBy(l => l.Top).ToList();
                    int pageMin = results.Min(x => x.Page);
                    int pageMax = results.Max(x => x.Page);
                    int contador = 1;
                    for (int page = pageMin; page <= pageMax; page++)
                    {
                        // Larger Top values come first, since PDF page coordinates grow upward, so
                        // the topmost match on a page gets the smallest number.
                        foreach (var it in results.FindAll(x => x.Page == page).OrderByDescending(g => g.Top))
                        {
                            it.Order = contador;
                            contador++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("SortResults: " + e.Message);
            }
        }

        /// <summary>
        /// Draws the configured mark for every valid search result, removes the pages before the
        /// first and after the last page with a result, and saves to PathDestinationFile. Each
        /// result finds its settings in ConfigMarkPDF by the result's Id, which is the lookup row's
        /// "No".
        /// </summary>
        public void MarkPDF(CLS_BackgroundCallBack CallBack, List<CLS_MarkingConfiguration_Info> ConfigMarkPDF, string FilePath, string PathDestinationFile)
        {
            try
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo { StepCustom = "SHOWSPLASH", MssgGral = "Por favor, espere un momento", MssgDet = "Obteniendo información" });

                using (PdfDocumentProcessor pdfDocument = new PdfDocumentProcessor())
                {
                    pdfDocument.LoadDocument(FilePath);
                    var contador = 1;
                    // Only entries whose row resolved to a single hit are drawn.
                    List<CLS_PDFSearchResult_Info> validResults = PDFSearchResults.FindAll(x => x.ItIsValid);

                    foreach (CLS_PDFSearchResult_Info item in validResults)
                    {
                        try
                        {
                            // Find returns the first configuration with the matching Id.
                            CLS_MarkingConfiguration_Info ConfigMarkItem = ConfigMarkPDF.Find(x => x.Id == item.Id);

                            if (validResults != null && validResults.Count > 0)
                            {
                                float positionY = (float)item.Top;
                                float positionX = (float)item.Left;
                                float width = (float)item.Width;
                                float height = (float)item.Height;
                                // Result pages are 1-based while the Pages collection is
                                // zero-based.
                                PdfPage page = pdfDocument.Document.Pages[item.Page - 1];

                                CallBack.FireEvent(new CLS_BackgroundResponseInfo { StepCustom = "SHOWSPLASH", MssgGral = "Por favor, espere un momento", MssgDet = $"Buscando {contador} de {validResults.Count}" });

                                using (PdfGraphics graphics = pdfDocument.CreateGraphics())
                                {
                                    // The row drawing runs only when a row style exists and sets a
                                    // background or line color.
                                    if (ConfigMarkItem.Row != null && (ConfigMarkItem.Row.BackgroundColor != 0 || ConfigMarkItem.Row.ColorLine != 0))
                                        DrawRow(graphics, page, ConfigMarkItem.Row, positionX, positionY, width, height);

                                    if (ConfigMarkItem.Mark != null) DrawString(graphics, page, ConfigMarkItem.Mark, ConfigMarkItem.Text, positionX, positionY, width, height);
                                    // At 72 dpi one graphics unit equals one PDF point, so the
                                    // point coordinates from the search need no scaling.
                                    graphics.AddToPageForeground(page, 72, 72);
                                }
                            }
                        }
                        catch (Exception e)
                        {

                            throw new Exception(e.Message);
                        }
                        contador++;
                    }

                    // The kept page range runs from the first to the last page holding a valid
                    // result, gaps included. Example: results on pages 3 and 5 of 8 keep pages 3,
                    // 4 and 5.
                    int minPage = PDFSearchResults.FindAll(x => x.ItIsValid).Min(m => m.Page);
                    int maxPage = PDFSearchResults.FindAll(x => x.ItIsValid).Max(m => m.Page);

                    // Deleting from the last page down keeps the numbers of the pages not yet
                    // visited unchanged.
                    for (var i = pdfDocument.Document.Pages.Count; i > 0; i--)
                    {
                        if (i < minPage || i > maxPage) pdfDocument.DeletePage(i);
                    }
                    pdfDocument.SaveDocument(PathDestinationFile);
                    pdfDocument.CloseDocument();
                }

                // The FINISHED event carries the saved path in StrValue and true in BoolValue.
                CallBack.FireEvent(new CLS_BackgroundResponseInfo
                {
                    StepCustom = "FINISHED",
                    MssgGral = "Proceso Finalizado Correctamente",
                    BoolValue = true,
                    StrValue = PathDestinationFile,
                });
            }
            catch (Exception e)
            {
                throw new Exception("MarkPDF: " + e.Message);
            }
        }

        /// <summary>
        /// Draws a band across the page at the hit's line, with a 50-unit margin on each side, then
        /// an underline when the style's TextStyle is Underline. PositionX and Width are not used,
        /// so the band ignores the hit's own horizontal extent.
        /// </summary>
        public void DrawRow(PdfGraphics Graphics, PdfPage Page, RowStyle RowStyle, float PositionX, float PositionY,
                            float Width, float Height)
        {
            try
            {
                RectangleF positionRec = new RectangleF();

                // Example: a 612-wide crop box gives a 512-wide band starting at x = 50.
                double rowWidth = Page.CropBox.Width - 100;

                if (RowStyle.BackgroundColor != 0)
                {
                    var brushBackColor = new SolidBrush(Color.FromArgb(RowStyle.BackgroundColor));
                    // Colored backgrounds are drawn at alpha 120 so the text below stays visible.
                    // Transparent and white keep the alpha of the stored value.
                    if (RowStyle.BackgroundColor != Color.Transparent.ToArgb() && RowStyle.BackgroundColor != Color.White.ToArgb())
                        brushBackColor = new SolidBrush(Color.FromArgb(120, Color.FromArgb(RowStyle.BackgroundColor)));

                    // The drawing space measures y from the top of the crop box, so the hit's Top
                    // is subtracted from the box height. Example: height 792 and Top 500 put the
                    // band's upper edge at 292, and a Height of 10 takes it down to 302.
                    positionRec = new RectangleF(new PointF(50, (float)Page.CropBox.Height - PositionY),
                                                 new SizeF((float)rowWidth, Height));
                    Graphics.FillRectangle(brushBackColor, positionRec);
                }

                switch (RowStyle.TextStyle)
                {
                    // Other text styles draw no line.
                    case FontStyle.Underline:
                        var brushTextColor = new SolidBrush(Color.FromArgb(RowStyle.ColorLine));
                        // Moves the line down by one hit height. With the numbers above, the
                        // 1-unit line sits at 302, right under the band.
                        PositionY -= Height;
                        positionRec = new RectangleF(new PointF(50, (float)Page.CropBox.Height - PositionY),
                                                     new SizeF((float)rowWidth, 1));
                        Graphics.FillRectangle(brushTextColor, positionRec);
                        break;
                    default:
                        break;
                } 
            }
            catch (Exception e)
            {
                throw new Exception("DrawRow: " + e.Message);
            }
        }

        /// <summary>
        /// Writes Text beside the hit at the side chosen by MarkStyle.Position, over an optional
        /// background box sized to the measured text.
        /// </summary>
        public void DrawString(PdfGraphics Graphics, PdfPage Page, MarkStyle MarkStyle, string Text,
                               float PositionX, float PositionY, float Width, float Height)
        {
            try
            {
                PointF StringPoint = new PointF();
                // The font size is read in pixels, and the same font sizes the background box
                // through TextRenderer.
                System.Drawing.Font drawFont = new System.Drawing.Font(MarkStyle.TextFont, MarkStyle.TextSize, MarkStyle.TextStyle, GraphicsUnit.Pixel);
                // In row mode the mark is placed against the row band instead of the hit: x = 50
                // and width = crop width minus 100.
                if (MarkStyle.isRow)
                {
                    PositionX = 50;
                    Width = (float)Page.CropBox.Width - 100;
                }

                switch (MarkStyle.Position)
                {
                    case CLS_PDFUtility.Posicion.Arriba:
                        // Text point one hit height above the hit's Top.
                        var heightPos = PositionY + Height;
                        StringPoint = new PointF(PositionX, (float)Page.CropBox.Height - heightPos);
                        break;
                    case CLS_PDFUtility.Posicion.Izquierda:
                        // Measures the text so it ends where the hit begins.
                        Size textSize = TextRenderer.MeasureText(Text, drawFont);
                        StringPoint = new PointF(PositionX - textSize.Width, (float)Page.CropBox.Height - PositionY);
                        break;
                    case CLS_PDFUtility.Posicion.Derecha:
                        // The text starts at the hit's right edge, or at the band's right edge in
                        // row mode.
                        StringPoint = new PointF(PositionX + Width, (float)Page.CropBox.Height - PositionY);
                        break;
                    case CLS_PDFUtility.Posicion.Abajo:
                        // Text point one hit height below the hit's Top.
                        var heightPosD = PositionY - Height;
                        StringPoint = new PointF(PositionX, (float)Page.CropBox.Height - heightPosD);
                        break;
                    case CLS_PDFUtility.Posicion.PosicionPDF:
                        // The x comes from the style's fixed LeftPositionPDF; only the y follows
                        // the hit.
                        StringPoint = new PointF(MarkStyle.LeftPositionPDF, (float)Page.CropBox.Height - PositionY);
                        break;
                    // Any other position leaves the point at (0, 0), the top-left corner of the
                    // page.
                    default:
                        break;
                }

                // The background is drawn first, under the text; the 120 alpha keeps the page's
                // text visible through colored backgrounds.
                if (MarkStyle.BackgroundColor != 0)
                {
                    var brushBackColor = new SolidBrush(Color.FromArgb(MarkStyle.BackgroundColor));
                    if (MarkStyle.BackgroundColor != Color.Transparent.ToArgb() && MarkStyle.BackgroundColor != Color.White.ToArgb())
                        brushBackColor = new SolidBrush(Color.FromArgb(120, Color.FromArgb(MarkStyle.BackgroundColor)));

                    // The box takes the measured text size from the font's point.
                    Size textSize = TextRenderer.MeasureText(Text, drawFont);

                    RectangleF positionRec = new RectangleF(StringPoint, textSize);
                    Graphics.FillRectangle(brushBackColor, positionRec);
                }

                // TextColor is read as an ARGB integer, with its alpha used as stored.
                var brushTextColor = new SolidBrush(Color.FromArgb(MarkStyle.TextColor));
                Graphics.DrawString(Text, drawFont, brushTextColor, StringPoint);
            }
            catch (Exception e)
            {
                throw new Exception("DrawString: " + e.Message);
            }
        }

        /// <summary>
        /// Marks the PDF from a configuration table: each row of dt is matched to the first valid
        /// result with the same "No", then its columns set the mark text, its placement and an
        /// optional underline, fill or strike line. A failing row is printed and skipped, and a
        /// failure of the whole run goes to the callback as an ERROR event instead of being thrown.
        /// </summary>
        public void MarkPDF(CLS_BackgroundCallBack CallBack, DataTable dt, string filePath, string newPDFFileName)
        {
            try
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo { StepCustom = "SHOWSPLASH", MssgGral = "Por favor, espere un momento", MssgDet = "Obteniendo información" });

                using (PdfDocumentProcessor pdfDocument = new PdfDocumentProcessor())
                {
                    pdfDocument.LoadDocument(filePath);
                    int contador = 0;


                    foreach (DataRow row in dt.Rows)
                    {
                        try
                        {
                            CallBack.FireEvent(new CLS_BackgroundResponseInfo
                            {
                                StepCustom = "SHOWSPLASH",
                                MssgGral = "Por favor, espere un momento",
                                MssgDet = $"Buscando {contador + 1} de {dt.Rows.Count}"
                            });

                            // Only valid results are used, so rows whose search was ambiguous or
                            // empty are passed over.
                            var searchResults = PDFSearchResults.FindAll(x => x.Id == Convert.ToInt32(row["No"]) && x.ItIsValid);

                            if (searchResults != null && searchResults.Count > 0)
                            {
                                float positionY = (float)searchResults[0].Top;
                                float positionX = (float)searchResults[0].Left;
                                float width = (float)searchResults[0].Width;
                                float height = (float)searchResults[0].Height;
                                float textWidth = 0;
                                RectangleF positionRec = new RectangleF();
                                // The first matching result positions the mark, and its page is
                                // 1-based.
                                PdfPage page = pdfDocument.Document.Pages[searchResults[0].Page - 1];

                                using (PdfGraphics graphics = pdfDocument.CreateGraphics())
                                {
                                    // LugarMarca must hold an enum member name; otherwise
                                    // Enum.Parse throws, and that row is skipped.
                                    PDFBrandPlace whereToLook = (PDFBrandPlace)Enum.Parse(typeof(PDFBrandPlace), row["LugarMarca"].ToString());

                                    // In Fila mode the mark spans the row band, 50 in from each
                                    // side, and the text box gets a width of 100; outside Fila
                                    // mode that width stays 0.
                                    if (whereToLook == PDFBrandPlace.Fila)
                                    {
                                        positionX = 50;
                                        width = (float)page.CropBox.Width - 100;
                                        textWidth = 100;
                                    }

                                    Posicion brandPosicion = (Posicion)Enum.Parse(typeof(Posicion), row["Posicion"].ToString());
                                    // "No aplica" becomes 0, which the test below reads as no
                                    // shape.
                                    PDFTypeMark typeMark = row["TipoMarca"].ToString() == "No aplica" ? 0 : (PDFTypeMark)Enum.Parse(typeof(PDFTypeMark), row["TipoMarca"].ToString());

                                    // The text mark needs a non-blank Marca; its color comes from
                                    // the Color column as an ARGB integer.
                                    if (row["Marca"] != null && !string.IsNullOrWhiteSpace(Convert.ToString(row["Marca"])) && brandPosicion >= 0)
                                    {
                                        SolidBrush brushBackMark = new SolidBrush(Color.FromArgb(Convert.ToInt32(row["Color"])));

                                        switch (brandPosicion)
                                        {
                                            case Posicion.Arriba:
                                                // Text box one hit height above the hit's Top,
                                                // measured down from the top of the crop box.
                                                var heightPos = positionY + height;
                                                positionRec = new RectangleF(new PointF(positionX, (float)page.CropBox.Height - heightPos), new SizeF(textWidth, height));
                                                break;
                                            case Posicion.Izquierda:
                                                // The box is shifted left by the hit's own width,
                                                // not by the text's.
                                                positionRec = new RectangleF(new PointF(positionX - width, (float)page.CropBox.Height - positionY), new SizeF(textWidth, height));
                                                break;
                                            case Posicion.Derecha:
                                                positionRec = new RectangleF(new PointF(positionX + width, (float)page.CropBox.Height - positionY), new SizeF(textWidth, height));
                                                break;
                                            case Posicion.Abajo:
                                                var heightPosD = positionY - height;
                                                positionRec = new RectangleF(new PointF(positionX, (float)page.CropBox.Height - heightPosD), new SizeF(textWidth, height));
                                                break;
                                            case Posicion.PosicionPDF:
                                                // PosicionPDF sets an absolute x. positionX keeps
                                                // that value, so any shape drawn below starts there
                                                // too.
                                                positionX = (float)Convert.ToDouble(row["PosicionPDF"]);
                                                positionRec = new RectangleF(new PointF(positionX, (float)page.CropBox.Height - positionY), new SizeF(width, height));
                                                break;
                                            default:
                                                break;
                                        }

                                        // Always Arial 8 in this overload, drawn into the box
                                        // chosen above.
                                        graphics.DrawString(Convert.ToString(row["Marca"]), new System.Drawing.Font("Arial", 8), brushBackMark, positionRec);
                                        graphics.AddToPageForeground(page, 72, 72);
                                    }
                                    if (typeMark > 0)
                                    {
                                        // The shape color comes from ColorFila as an ARGB integer.
                                        SolidBrush brushFillMark = new SolidBrush(Color.FromArgb(Convert.ToInt32(row["ColorFila"])));
                                        switch (typeMark)
                                        {
                                            case PDFTypeMark.Subrayado:
                                                // A 1-unit underline, one hit height below Top.
                                                positionY -= height;
                                                positionRec = new RectangleF(new PointF(positionX, (float)page.CropBox.Height - positionY), new SizeF(width, 1));
                                                break;
                                            case PDFTypeMark.Resaltar:
                                                // A fill covering the hit, or the row band in Fila
                                                // mode, from Top down by Height, drawn in the
                                                // ColorFila color as stored.
                                                positionRec = new RectangleF(new PointF(positionX, (float)page.CropBox.Height - positionY), new SizeF(width, height));
                                                break;
                                            case PDFTypeMark.Tachado:
                                                // A 2-unit strike line halfway down the hit's
                                                // height.
                                                positionY -= (height / 2);
                                                positionRec = new RectangleF(new PointF(positionX, (float)page.CropBox.Height - positionY), new SizeF(width, 2));
                                                break;
                                            default:
                                                break;
                                        }
                                        graphics.FillRectangle(brushFillMark, positionRec);
                                        graphics.AddToPageForeground(page, 72, 72);
                                    }

                                }
                            }
                        }
                        catch (Exception e)
                        {

                            // A bad row is only printed, and marking goes on with the next row.
                            Console.WriteLine(e.Message);
                        }
                        finally
                        {
                            // Runs for skipped and failed rows too, so the progress count keeps
                            // pace with dt.
                            contador++;
                        }
                    }
                    pdfDocument.SaveDocument(newPDFFileName);
                    pdfDocument.CloseDocument();

                    // Only a file that exists after the save is recorded.
                    if (File.Exists(newPDFFileName)) ListFiles.Add(newPDFFileName);
                }
                CallBack.FireEvent(new CLS_BackgroundResponseInfo
                {
                    StepCustom = "FINISHED",
                    MssgGral = "Proceso Finalizado Correctamente"
                });
            }
            catch (Exception e1)
            {
                // The error event replaces an exception here, so callers learn of the failure only
                // through the callback.
                CallBack.FireEvent(new CLS_BackgroundResponseInfo
                {
                    StepCustom = "ERROR",
                    MssgError = "MarkPDF: " + e1.Message
                });
            }
        }


    }
}
