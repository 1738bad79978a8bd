/*
 * Matches rows of a report table against the text of PDF statements, records the page and position
 * of each match, numbers the matches in reading order, and draws marks and row highlights onto
 * copies of the PDFs. The usual path has four steps. StartConfiguration adds result columns to the
 * report and builds the file table. Find passes each file's report rows to FindDataTable. Resolve
 * writes order, page and mark text back to the report. MarkPDF then draws on the PDFs.
 * FindDataTable narrows raw hits through ValidateSearches and EvaluateSearches, and a row counts
 * as cleanly found only when exactly one location survives. State passes between these calls in
 * PDFSearchResults, dtFiles, dtDuplicates, TemplatesPDFInfo and TextPagesPDF, and progress reaches
 * the caller only through CallBack events named by StepCustom.
 */
using DevExpress.Pdf;
using LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.BusinessLayer.EstadosDeCuenta;
using LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.EntityLayer.PDFUtility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using LORVAVEX.PROCNASA.BackgroundTask;

namespace LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.BusinessLayer.PDFUtility
{
    /// <summary>
    /// One instance carries a whole configure, search, resolve and mark cycle. CallBack must be set
    /// before any public step, because each step fires events through it. LoadTemplates must run
    /// before Find or the files-table MarkPDF, because both look up TemplatesPDFInfo.Templates by
    /// each file row's SearchTemplate value.
    /// </summary>
    public class CLS_MarkingPDF
    {
        /// <summary>
        /// Backing table for dtFiles. CreateTableFiles and CreateTableFilesExcel replace it with a
        /// new table on each call, and Find and the files-table MarkPDF walk its rows.
        /// </summary>
        private DataTable _dtFiles;
        public List<string> ListFiles { get; set; }
        /// <summary>
        /// Per-page text of the PDF that FindDataTable is currently searching. It is rebuilt for
        /// every file, and SearchTextByPage reads it to pick candidate pages, so it only holds text
        /// of the document being processed.
        /// </summary>
        public List<string> TextPagesPDF;
        /// <summary>
        /// Every match kept for every file in the last search, each tagged with its source File and
        /// the report row's No as Id. Resolve and MarkPDF only use entries whose ItIsValid is true.
        /// </summary>
        public List<CLS_PDFSearchResult_Info> PDFSearchResults { get; set; }
        /// <summary>
        /// Find resets this to an empty dictionary for each file row.
        /// </summary>
        public Dictionary<string, List<CLS_PDFSearchResult_Info>> SearchResults { get; set; }
        /// <summary>
        /// Receives every progress, data and error event. StepCustom values such as SHOWSPLASH,
        /// MARKROW, FINISHEDSEARCH or ERROR tell the receiver which other field of the event to
        /// read.
        /// </summary>
        public CLS_BackgroundCallBack CallBack { get; set; }
        /// <summary>
        /// Fields to search, read only by the FindDataTable overload that takes a file path,
        /// account and table. The Find overloads use the selected fields of the file's template
        /// instead.
        /// </summary>
        public List<CLS_PDFUtility.Field> Fields { get; set; }
        /// <summary>
        /// Passed to ValidateSearches. A blank value or "Solo Fila" keeps hits from all fields and
        /// turns on line-based evaluation. Any other value keeps only hits whose FieldName equals
        /// it.
        /// </summary>
        public string keyFieldName { get; set; }
        public bool isRow { get; set; }
        /// <summary>
        /// Optional report column. When set, consecutive rows with the same value in it are
        /// searched once, hits carry that value as Key, and Resolve updates every report row
        /// sharing the key.
        /// </summary>
        public string IdentifierColumnName { get; set; }
        public string AccountNumberColumnName { get; set; }
        /// <summary>
        /// Lets callers read or replace the file table. Replacing it changes the rows that Find and
        /// MarkPDF iterate.
        /// </summary>
        public DataTable dtFiles
        {
            get
            {
                return _dtFiles;
            }

            set
            {
                _dtFiles = value;
            }
        }
        /// <summary>
        /// Methods that take a dtReport parameter use that parameter, not this property.
        /// </summary>
        public DataTable dtReport { get; set; }
        /// <summary>
        /// Has the report's columns and receives a copy of every row whose search ended with more
        /// than one surviving location. It is delivered to the caller in the FINISHEDSEARCH event.
        /// </summary>
        public DataTable dtDuplicates { get; set; }
        /// <summary>
        /// Filled by LoadMarkingConfig from its configuration file. It is null when that load
        /// returns nothing.
        /// </summary>
        public CLS_MarkingConfiguration MarkingConfigurationsInfo { get; set; }
        /// <summary>
        /// Filled by LoadTemplates. After that call it is never null, because a missing
        /// configuration is replaced with a new empty instance.
        /// </summary>
        public CLS_PDFUtility.TemplatesPDFInfo TemplatesPDFInfo { get; set; }

        /// <summary>
        /// Builds a new DataSet whose master table is the source's first table plus result columns,
        /// with a copy of the second table and a relation rebuilt on the same column names as the
        /// source's first relation. The source must have at least two tables and one relation. If
        /// the master already has a No column, adding it again throws, and the error is rethrown
        /// with the ConvertData prefix.
        /// </summary>
        public DataSet ConvertData(DataSet ds)
        {
            try
            {
                // The reader is taken before columns are added. Load then fills matching columns
                // by name, and the added columns get their defaults or auto-increment values.
                DataTableReader reader = ds.Tables[0].CreateDataReader();
                // Clone copies only the schema, so the new columns can be added before any rows
                // exist.
                DataTable dt = ds.Tables[0].Clone();
                DataSet dsResult;
                // No is auto-numbered from 1 in load order, so three loaded rows get 1, 2 and 3.
                // Later code relies on No minus 1 being the row's position, for MARKROW and for
                // dtReport.Rows indexing, which holds only while rows are neither reordered nor
                // removed.
                DataColumn tmpColumn = new DataColumn();
                tmpColumn.ColumnName = "No";
                tmpColumn.AutoIncrement = true;
                tmpColumn.AutoIncrementSeed = 1;
                tmpColumn.AutoIncrementStep = 1;
                tmpColumn.DataType = typeof(int);
                tmpColumn.Unique = true;
                dt.Columns.Add(tmpColumn);
                dt.Columns["No"].SetOrdinal(0);
                // An existing Marca column is kept with its values. Otherwise an empty one is
                // added so Resolve can copy it into MarcaEnPDF.
                if (dt.Columns.IndexOf("Marca") < 0)
                    dt.Columns.Add("Marca", typeof(string));
                // Encontrado defaults to false, so rows that Resolve never reaches stay marked as
                // not found.
                tmpColumn = new DataColumn();
                tmpColumn.ColumnName = "Encontrado";
                tmpColumn.DataType = typeof(bool);
                tmpColumn.DefaultValue = false;
                dt.Columns.Add(tmpColumn);
                dt.Columns.Add("OrdenDeBusqueda", typeof(int));
                dt.Columns.Add("Pagina", typeof(int));
                dt.Columns.Add("MarcaEnPDF", typeof(string));
                dt.Load(reader);
                dsResult = new DataSet();
                dsResult.Tables.Add(dt);
                // The detail table still belongs to the source dataset, so a copy is added.
                dsResult.Tables.Add(ds.Tables[1].Copy());
                // The final argument false creates the relation without constraints, so detail
                // rows without a matching master row do not make Add fail.
                dsResult.Relations.Add(new DataRelation(
                    "Detalles",
                    dsResult.Tables[0].Columns[ds.Relations[0].ParentColumns[0].ColumnName],
                    dsResult.Tables[1].Columns[ds.Relations[0].ChildColumns[0].ColumnName],
                    false));
                return dsResult;
            }
            catch (Exception ex)
            {
                // Only the message survives, prefixed with the method name. The original exception
                // type is not kept.
                throw new Exception("ConvertData: " + ex.Message);
            }
        }
        /// <summary>
        /// Same widening as the DataSet overload, plus a leading Seleccion flag and No in second
        /// position. Rows start with Seleccion false unless the source supplies it, and the first
        /// Find overload only searches rows whose Seleccion is true. A source that already has
        /// Seleccion or No makes Add throw.
        /// </summary>
        public DataTable ConvertData(DataTable dt)
        {
            try
            {
                DataTableReader reader = dt.CreateDataReader();
                DataTable dtResult = dt.Clone();
                DataColumn tmpColumn = new DataColumn();
                tmpColumn.ColumnName = "Seleccion";
                tmpColumn.DefaultValue = false;
                tmpColumn.DataType = typeof(bool);
                dtResult.Columns.Add(tmpColumn);
                tmpColumn = new DataColumn();
                tmpColumn.ColumnName = "No";
                tmpColumn.AutoIncrement = true;
                tmpColumn.AutoIncrementSeed = 1;
                tmpColumn.AutoIncrementStep = 1;
                tmpColumn.DataType = typeof(int);
                tmpColumn.Unique = true;
                dtResult.Columns.Add(tmpColumn);
                // Ordinals are set after both columns exist, so Seleccion ends first and No second
                // regardless of the order they were added.
                dtResult.Columns["Seleccion"].SetOrdinal(0);
                dtResult.Columns["No"].SetOrdinal(1);
                if (dtResult.Columns.IndexOf("Marca") < 0)
                    dtResult.Columns.Add("Marca", typeof(string));
                tmpColumn = new DataColumn();
                tmpColumn.ColumnName = "Encontrado";
                tmpColumn.DataType = typeof(bool);
                tmpColumn.DefaultValue = false;
                dtResult.Columns.Add(tmpColumn);
                dtResult.Columns.Add("OrdenDeBusqueda", typeof(int));
                dtResult.Columns.Add("Pagina", typeof(int));
                dtResult.Columns.Add("MarcaEnPDF", typeof(string));
                dtResult.Load(reader);
                return dtResult;
            }
            catch (Exception ex)
            {
                throw new Exception("ConvertData: " + ex.Message);
            }
        }

        /// <summary>
        /// Schema of the file table used by LoadFiles. One row stands for one account, year and
        /// month. LoadFiles fills the columns in this exact order, leaving SearchTemplate,
        /// FileAlterPath and FolderMarkedPDF empty. The files-table MarkPDF later fills the last
        /// two.
        /// </summary>
        private DataTable CreateTableFiles()
        {
                _dtFiles = new DataTable();
                _dtFiles.Columns.Add("AccountNumber", typeof(string));
                _dtFiles.Columns.Add("Banco", typeof(string));
                _dtFiles.Columns.Add("Year", typeof(string));
                _dtFiles.Columns.Add("Month", typeof(string));
                _dtFiles.Columns.Add("MonthName", typeof(string));
                _dtFiles.Columns.Add("FilePath", typeof(string));
                _dtFiles.Columns.Add("FileName", typeof(string));
                _dtFiles.Columns.Add("SearchTemplate", typeof(string));
                _dtFiles.Columns.Add("FileAlterPath", typeof(string));
                _dtFiles.Columns.Add("FolderMarkedPDF", typeof(string));
                return _dtFiles;
        }


        /// <summary>
        /// Smaller file table keyed only by account number. GetEstadosCuentaExcel adds rows to
        /// _dtFiles, so this must be called before it.
        /// </summary>
        public DataTable CreateTableFilesExcel() {
            _dtFiles = new DataTable();
            _dtFiles.Columns.Add("AccountNumber", typeof(string));
            _dtFiles.Columns.Add("FilePath", typeof(string));
            _dtFiles.Columns.Add("FileName", typeof(string));
            _dtFiles.Columns.Add("SearchTemplate", typeof(string));
            _dtFiles.Columns.Add("FileAlterPath", typeof(string));
            _dtFiles.Columns.Add("FolderMarkedPDF", typeof(string));
            return _dtFiles;
        }

        /// <summary>
        /// Fills the file table with one row per distinct value of the given report column. Paths
        /// stay empty, and Find skips file rows with a blank FilePath until one is set.
        /// </summary>
        public void GetEstadosCuentaExcel(DataTable dtReport, string column)
        {
            try
            {
                // Old rows are removed, so repeated calls do not pile up accounts.
                if (_dtFiles.Rows.Count > 0)
                    _dtFiles.Rows.Clear();
                // Distinct compares the anonymous objects by value. Column values "001", "002",
                // "001" therefore give two file rows.
                var groups = (from row in dtReport.AsEnumerable()
                              select new
                              {
                                  NumeroCuenta = row.Field<string>(column)                                  
                              }).Distinct().ToArray();

                foreach (var g in groups)
                {
                   // Five values fill the first five of six columns, and FolderMarkedPDF keeps its
                   // default. A null account number makes ToString throw, which surfaces as a
                   // GetEstadosCuentaExcel error.
                   _dtFiles.Rows.Add(g.NumeroCuenta.ToString(), "", "","", "");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("GetEstadosCuentaExcel: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a table with one row per stored marking configuration: its Id, its Name and the
        /// bytes of the image file it points to. A missing configuration gives an empty table with
        /// those three columns. An unreadable image path throws and is rethrown with the method
        /// prefix.
        /// </summary>
        public DataTable LoadMarkingConfig()
        {
            try
            {
                MarkingConfigurationsInfo = CLS_PDFUtility.LoadConfig<CLS_MarkingConfiguration>(CLS_MarkingConfiguration.FileNameConfig);
                DataTable dt = new DataTable();
                dt.Columns.Add("Id", typeof(int));
                dt.Columns.Add("Name", typeof(string));
                dt.Columns.Add("Imagen", typeof(byte[]));
                if (MarkingConfigurationsInfo != null)
                {
                    foreach (var rs in MarkingConfigurationsInfo.Configurations)
                        dt.Rows.Add(rs.Id, rs.Name, File.ReadAllBytes(rs.Imagen));
                }
                return dt;
            }
            catch (Exception ex)
            {
                throw new Exception("LoadMarkingConfig: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the template list and returns the template names in stored order. When nothing
        /// loads, the result is empty and TemplatesPDFInfo becomes a new instance.
        /// </summary>
        public List<string> LoadTemplates()
        {
            try
            {
                TemplatesPDFInfo = CLS_PDFUtility.LoadConfig<CLS_PDFUtility.TemplatesPDFInfo>(CLS_PDFUtility.FileNameConfigTemplate);
                List<string> TemplatesNamesList = new List<string>();
                if (TemplatesPDFInfo == null)
                {
                    TemplatesPDFInfo = new CLS_PDFUtility.TemplatesPDFInfo();
                }
                else
                {
                    foreach (var template in TemplatesPDFInfo.Templates)
                        TemplatesNamesList.Add(template.TemplateName);
                }
                return TemplatesNamesList;
            }
            catch (Exception ex)
            {
                throw new Exception("LoadTemplates: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the file table with one row per distinct account, month and year of the
        /// report's movements. The report must have CuentaOrigen and a non-null
        /// FechaMovimientoBanco on every row. For example, two movements on one account in one
        /// month and a third in the next month give two rows.
        /// </summary>
        public DataTable LoadFiles(DataTable dtReport)
        {
            try
            {
                CreateTableFiles();
                // Month and year are grouped as formatted strings, MM and yyyy, so month 3 becomes
                // "03". Convert.ToInt32 later turns that back into 3 for GetMonthName and Find.
                var groups = dtReport.AsEnumerable().GroupBy(row =>
                                new {
                                      CuentaOrigen = row.Field<string>("CuentaOrigen"),
                                      Mes = row.Field<DateTime>("FechaMovimientoBanco").ToString("MM"),
                                      Anio = row.Field<DateTime>("FechaMovimientoBanco").ToString("yyyy") });
                var result = from g in groups
                             select new
                             {
                                 NumeroCuenta = g.Key.CuentaOrigen,
                                 Mes = g.Key.Mes,
                                 Anio = g.Key.Anio,
                             };
                if (result != null)
                {
                    // Each group asks this business object for the account's bank data and
                    // statement path.
                    CLS_ExternalAccountStatements_BAL clsExternalAccountStatements_BAL = new CLS_ExternalAccountStatements_BAL();
                    foreach (var item in result)
                    {
                     
                        // Without a connection string the row keeps only account, year and month,
                        // so its empty FilePath makes Find skip it.
                        if (!string.IsNullOrWhiteSpace(clsExternalAccountStatements_BAL.ConnectionString))
                        {
                            // Only the first returned row is used. An account with no data makes
                            // Rows[0] throw, which aborts the whole load as a LoadFiles error.
                            DataTable dtInfoAccount = clsExternalAccountStatements_BAL.GetInfoAccountNumber(item.NumeroCuenta);                            
                            string FilePath = clsExternalAccountStatements_BAL.GetFile(Convert.ToString(dtInfoAccount.Rows[0]["NumeroCuenta"]),
                                dtInfoAccount.Rows[0]["Empresa"].ToString(), dtInfoAccount.Rows[0]["Banco"].ToString(), item.Mes, Convert.ToInt32(item.Anio));
                            // FileName is filled only when the returned path exists on disk.
                            // Otherwise it is empty, which is the condition StartConfiguration
                            // reports in CONFIGCOMPLETED.
                            _dtFiles.Rows.Add(item.NumeroCuenta,  dtInfoAccount.Rows[0]["NombreBanco"], item.Anio, item.Mes, CLS_ExternalAccountStatements_BAL.GetMonthName(Convert.ToInt32(item.Mes)), FilePath,
                                (!string.IsNullOrWhiteSpace(FilePath) && File.Exists(FilePath)) ? new FileInfo(FilePath).Name : "", "", "");
                        }
                        else
                        {
                            _dtFiles.Rows.Add(item.NumeroCuenta, "", item.Anio, item.Mes, CLS_ExternalAccountStatements_BAL.GetMonthName(Convert.ToInt32(item.Mes)), "", "", "", "");
                        }
                    }
                }
                return _dtFiles;
            }
            catch (Exception ex)
            {
                throw new Exception("LoadFiles: " + ex.Message);
            }
        }

        /// <summary>
        /// Re-encodes text for comparison with PDF text. The UTF-8 bytes of sText are converted
        /// from sCodepageIn to sCodepageOut, and the resulting bytes are read back as ISO-8859-1,
        /// one character per byte. With "utf-8" in and ISO-8859-1 out, "á" (UTF-8 bytes C3 A1)
        /// becomes byte E1 and reads back as "á". Blank input or any failure, such as an unknown
        /// code page name, returns an empty string.
        /// </summary>
        public string ConvertTextTo(string sText, string sCodepageIn = "ISO-8859-8", string sCodepageOut = "ISO-8859-8")
        {
            string resultTo = string.Empty;
            try
            {
             
                if (!string.IsNullOrWhiteSpace(sText))
                {
                    resultTo = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(
                                        System.Text.Encoding.Convert(System.Text.Encoding.GetEncoding(sCodepageIn), //codepage from 
                                                                     System.Text.Encoding.GetEncoding(sCodepageOut), //codepage to
                                                                     System.Text.Encoding.UTF8.GetBytes(sText)));
                }
            }
            catch (Exception)
            {
                resultTo = "";
            }
            return resultTo;
        }

        /// <summary>
        /// Runs the configuration steps in a fixed order. It shows a splash, converts the report,
        /// sends the converted table (SETDATASOURCE), builds the file table, sends the marks table
        /// (SETMARKS), and finally signals completion. Errors are reported through an ERROR event
        /// instead of being thrown.
        /// </summary>
        public void StartConfiguration(DataTable dtReport)
        {
            try
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SHOWSPLASH", MssgGral = "Por favor, espere un momento", MssgDet = "Iniciado configuraciones" });
                // The parameter is rebound to the converted copy. The caller's table is not
                // widened and gets the new one only through the SETDATASOURCE event.
                dtReport = ConvertData(dtReport);
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SETDATASOURCE", TableValue = dtReport });
                // LoadFiles receives the converted table, whose FechaMovimientoBanco and
                // CuentaOrigen columns are unchanged by the conversion.
                dtFiles = LoadFiles(dtReport);
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SETMARKS", TableValue = LoadMarkingConfig() });
                // BoolValue is true when at least one file row has no file name, meaning at least
                // one statement was not located.
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "CONFIGCOMPLETED", BoolValue = dtFiles.Select("FileName = '' ").Length >= 1 });
            }
            catch (Exception ex)
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "ERROR", MssgError = ex.Message });
            }
        }

        /// <summary>
        /// Searches each statement in the file table for the report rows that belong to it: same
        /// account, same movement month and year, and selected. Results accumulate in
        /// PDFSearchResults, and ambiguous rows go to dtDuplicates. If a file row names a template
        /// that does not exist, Template is null, the first access throws, and the whole search
        /// ends with an ERROR event.
        /// </summary>
        public void Find(DataTable dtReport)
        {
            try
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SHOWSPLASH", MssgGral = "Por favor, espere un momento..." });
                // Default completion text. It is replaced below when the search produced no
                // locations at all.
                string Message = "Busqueda finalizada" + Environment.NewLine + Environment.NewLine + "Clic en Aplicar Marcas para generar los PDF con las Marcas.";
                PDFSearchResults = new List<CLS_PDFSearchResult_Info>();
                // dtDuplicates gets the report's schema, so FindDataTable can add whole report
                // rows to it by ItemArray.
                dtDuplicates = dtReport.Clone();
                // Counts only the files actually searched, while the total shown is every file
                // row. With five file rows of which two are searched, the splash shows "Archivo 1
                // de 5" and then "Archivo 2 de 5".
                int no = 0;
                foreach (DataRow iRow in dtFiles.Rows)
                {
                    CLS_PDFUtility.TemplatePDFInfo Template = TemplatesPDFInfo.Templates.Find(x => x.TemplateName == Convert.ToString(iRow["SearchTemplate"]));
                    SearchResults = new Dictionary<string, List<CLS_PDFSearchResult_Info>>();
                    string filePath = Convert.ToString(iRow["FilePath"]);
                    string AccountNumber = Convert.ToString(iRow["AccountNumber"]);
                    // The query is deferred and runs again for Count and for CopyToDataTable.
                    // Seleccion must be non-null on every row, because Field<bool> cannot read
                    // DBNull.
                    EnumerableRowCollection<DataRow> results = dtReport.AsEnumerable().Where(
                        row => row.Field<DateTime>("FechaMovimientoBanco").Month == Convert.ToInt32(iRow["Month"])
                    && row.Field<DateTime>("FechaMovimientoBanco").Year == Convert.ToInt32(iRow["Year"])
                    && row.Field<bool>("Seleccion") && row.Field<string>("CuentaOrigen") == AccountNumber);
                    if (results != null && !string.IsNullOrWhiteSpace(filePath))
                    {
                        // CopyToDataTable throws on an empty sequence, so this count check must
                        // stay before it.
                        if (results.Count() > 0)
                        {
                            DataTable dtResult = results.CopyToDataTable();
                            CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SHOWSPLASH", MssgGral = string.Format("Archivo {0} de {1}", no + 1, _dtFiles.Rows.Count) });
                            // Only the template fields marked Selected are searched, with the
                            // template's encoding applied to each formatted value.
                            var listResult = FindDataTable(
                                                dtResult, Template.Fields.FindAll(x => x.Selected),
                                                Template.Encoding,
                                                keyFieldName, isRow, filePath);
                            PDFSearchResults.AddRange(listResult);
                            no++;
                        }
                    }
                }
                if (PDFSearchResults == null || PDFSearchResults.Count() == 0)
                    Message = "Los Movimientos no fueron encontrados en los Estados de cuenta.";
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "FINISHEDSEARCH", TableValue = dtDuplicates, MssgGral = Message });
            }
            catch (Exception ex)
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "ERROR", MssgError = "Find: " + ex.Message });
            }
        }
        /// <summary>
        /// Variant that links report rows to file rows only by the account number found in
        /// columnaExcel, with no date or selection filter. The report must also contain
        /// IdentifierColumnName, because each searched group reads it.
        /// </summary>
        public void Find(DataTable dtReport, string columnaExcel)
        {
            try
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SHOWSPLASH", MssgGral = "Por favor, espere un momento..." });
                string Message = "Busqueda finalizada.";
                PDFSearchResults = new List<CLS_PDFSearchResult_Info>();
                int duplicates = 0;
                dtDuplicates = dtReport.Clone();
                int no = 0;
                foreach (DataRow iRow in dtFiles.Rows)
                {
                    CLS_PDFUtility.TemplatePDFInfo Template = TemplatesPDFInfo.Templates.Find(x => x.TemplateName == Convert.ToString(iRow["SearchTemplate"]));
                    SearchResults = new Dictionary<string, List<CLS_PDFSearchResult_Info>>();
                    string filePath = Convert.ToString(iRow["FilePath"]);
                    string AccountNumber = Convert.ToString(iRow["AccountNumber"]);
                    EnumerableRowCollection<DataRow> results = dtReport.AsEnumerable().Where(row => row.Field<string>(columnaExcel) == AccountNumber);
                    if (results != null && !string.IsNullOrWhiteSpace(filePath))
                    {
                        if (results.Count() > 0)
                        {
                            DataTable dtResult = results.CopyToDataTable();
                            CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SHOWSPLASH", MssgGral = string.Format("Archivo {0} de {1}", no + 1, _dtFiles.Rows.Count) });
                            // Reads IdentifierColumnName on every row. If the name is not a column
                            // of the report, this throws, and the search ends with an ERROR event.
                            int totalRows = dtResult.AsEnumerable().Select(r => r[IdentifierColumnName]).Distinct().Count();
                            duplicates += totalRows;
                            var listResult = FindDataTable(
                                                dtResult, Template.Fields.FindAll(x => x.Selected),
                                                Template.Encoding,
                                                keyFieldName, isRow, filePath);
                            PDFSearchResults.AddRange(listResult);                            
                            no++;
                        }
                    }
                }
                if (PDFSearchResults == null || PDFSearchResults.Count() == 0)
                    Message = "Los Movimientos no fueron encontrados en los Estados de cuenta.";
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "FINISHEDSEARCH", TableValue = dtDuplicates, MssgGral = Message });
            }
            catch (Exception ex)
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "ERROR", MssgError = "Find: " + ex.Message });
            }
        }

        /// <summary>
        /// Searches one file for all rows of dt, using the Fields property and no encoding. It
        /// reports only the rows that ended ambiguous. dt must have the No column that ConvertData
        /// adds.
        /// </summary>
        public void FindDataTable(string files, string AccountNumber, DataTable dt)
        {
            try
            {               
                dtDuplicates = dt.Clone();
                // The inner call also fills dtDuplicates, but the event below sends dtFinal.
                PDFSearchResults = FindDataTable(dt, Fields, null, keyFieldName, isRow, files);

                // Starts as a table with no columns, which is what the caller receives when every
                // row matched cleanly or nothing matched.
                DataTable dtFinal = new DataTable();

                string message = "Busqueda finalizada";
                if (PDFSearchResults != null && PDFSearchResults.Count() > 0)
                {
                    // Ids are report row numbers (No) of rows with more than one surviving
                    // location. A row with three ambiguous hits contributes its No once.
                    var iResults = PDFSearchResults.Where(w=> w.ItIsValid == false).Select(x => x.Id).Distinct().ToList();
             
                    // Valida si hay resultados duplicados
                    if(iResults != null && iResults.Count > 0) {
                        message = string.Empty;
                        // Builds a filter such as "No in (3,7)" and copies those report rows. The
                        // message is cleared so the caller can tell this outcome from a plain
                        // completion.
                        dtFinal = dt.Select("No in (" + string.Join(",", iResults) + ")").CopyToDataTable();
                    }
                }
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "FINISHEDSEARCH", TableValue = dtFinal, MssgGral = message });
            }
            catch (Exception ex)
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "ERROR", MssgError = "FindDataTable: "+ ex.Message });
            }
        }

        /// <summary>
        /// Searches one PDF for every row of LookUpTable and returns one entry per surviving
        /// location. It checks a per-file cache of earlier hits for each formatted field value
        /// before scanning the document. Cached hits keep the FieldName of the field that first
        /// produced them, which ValidateSearches later compares with keyFieldName. Values that
        /// matched nothing are not cached, so they are searched again on the next run.
        /// </summary>
        public List<CLS_PDFSearchResult_Info> FindDataTable(DataTable LookUpTable, List<CLS_PDFUtility.Field> Fields, string strEncoding, string keyFieldName, bool isRow, string filePath)
        {
            try
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SHOWSPLASH", MssgDet = "Obteniendo información" });
                // The cache key is the file name with ".pdf" or ".PDF" removed. For example,
                // "0123456.pdf" gives "0123456".
                string fileName = new FileInfo(filePath).Name.Replace(".pdf", "").Replace(".PDF", "");
                List<CLS_PDFSearchResult_Info> _PDFSearchResults = new List<CLS_PDFSearchResult_Info>();
                using (PdfDocumentProcessor DocumentProcessor = new PdfDocumentProcessor())
                {
                    PdfTextSearchParameters textSearchParameters = new PdfTextSearchParameters();
                    // These parameters apply only to FindText in SearchTextByPage. The page
                    // preselection there is a plain case-insensitive substring scan, so final hits
                    // are stricter than the pages chosen.
                    textSearchParameters.CaseSensitive = false;
                    textSearchParameters.WholeWords = true;
                    DocumentProcessor.LoadDocument(filePath);
                    int NoRow = 0;
                    // Loads the saved hits for this file name. The same list is extended with new
                    // hits and saved back after all rows, so later runs reuse them.
                    ResultsInfo _results = ResultsInfo.LoadConfig(fileName);
                    TextPagesPDF = new List<string>();

                    // Each page's text is cached once, at the index of its page number (GetPageText
                    // numbers pages from 1, so index 0 stays empty). SearchTextByPage scans this list
                    // instead of the document.
                    for(int p = 0; p <= DocumentProcessor.Document.Pages.Count; p++)
                        TextPagesPDF.Add(DocumentProcessor.GetPageText(p));
                    // Holds the previous row's identifier, so only consecutive repeats are
                    // skipped. Identifiers A, A, B, A lead to three searches: A, B and A again.
                    string _anterior = "";
                    foreach (DataRow irow in LookUpTable.Rows)
                    {
                        try
                        {
                            CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SHOWSPLASH", MssgDet = string.Format("Buscando {0} de {1}", (NoRow + 1), LookUpTable.Rows.Count) });
                            // Clears the row's state in the caller before searching. IntValue is
                            // the zero-based position derived from No.
                            CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "MARKROW", IntValue = Convert.ToInt32(irow["No"]) - 1, BoolValue = false });
                            List<CLS_PDFSearchResult_Info> _searched = new List<CLS_PDFSearchResult_Info>();
                            if (!string.IsNullOrWhiteSpace(IdentifierColumnName))
                            {
                                // A DBNull identifier becomes an empty string here, so consecutive
                                // rows with no identifier are also searched only once.
                                if (_anterior == irow[IdentifierColumnName].ToString())
                                {
                                    NoRow++;
                                    continue;
                                }
                                else
                                    _anterior = irow[IdentifierColumnName].ToString();
                            }
                            foreach (CLS_PDFUtility.Field field in Fields)
                            {
                                // Each field value is formatted by the field's Format and Type
                                // before searching, so it looks as it does in the PDF text.
                                string word = CLS_PDFUtility.GetFormat(Convert.ToString(irow[field.Name]), field.Format, field.Type);
                                if (!string.IsNullOrWhiteSpace(strEncoding))
                                    word = ConvertTextTo(word, System.Text.Encoding.UTF8.HeaderName, strEncoding);

                                // Cache lookup is exact string equality on the formatted, possibly
                                // re-encoded value.
                                List<CLS_PDFSearchResult_Info> foundResults = _results.Results.FindAll(x => x.Value == word);
                                if (foundResults != null && foundResults.Count > 0)
                                {
                                    _searched.AddRange(foundResults);
                                }
                                else
                                {
                                    foundResults = SearchTextByPage(DocumentProcessor, word, textSearchParameters, field.Name);
                                    _searched.AddRange(foundResults);
                                    // New hits join the cache at once, so a later row or field
                                    // with the same value reuses them within this run.
                                    _results.Results.AddRange(foundResults);
                                }
                            }
                            // Reduces the row's raw hits from all fields to the locations that
                            // represent the row. An empty result means the row was not found.
                            _searched = ValidateSearches(_searched, DocumentProcessor, Fields, keyFieldName);
                            if (_searched != null && _searched.Count > 0)
                            {
                                foreach (CLS_PDFSearchResult_Info result in _searched)
                                {
                                    // Every surviving location is recorded with the row's No as Id
                                    // and its identifier as Key. All of them are valid only when
                                    // exactly one survived; two or more are all marked invalid.
                                    _PDFSearchResults.Add(new CLS_PDFSearchResult_Info()
                                    {
                                        Id = Convert.ToInt32(irow["No"]),
                                        Key = (!string.IsNullOrWhiteSpace(IdentifierColumnName)) ? Convert.ToString(irow[IdentifierColumnName]) : string.Empty,
                                        Page = result.Page,
                                        Top = result.Top,
                                        Left = result.Left,
                                        Value = result.Value,
                                        Height = result.Height,
                                        Width = result.Width,
                                        ItIsValid = (_searched.Count <= 1),
                                        File = filePath
                                    });
                                    // Tells the caller, per location, whether the row is now
                                    // resolved (true) or ambiguous (false).
                                    CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "MARKROW", IntValue = Convert.ToInt32(irow["No"]) - 1, BoolValue = (_searched.Count <= 1) });
                                }
                                // An ambiguous row is copied once into dtDuplicates. LookUpTable
                                // comes from the report, so its ItemArray fits the cloned schema.
                                if (_searched.Count > 1)
                                    dtDuplicates.Rows.Add(irow.ItemArray);
                            }
                            NoRow++;
                        }
                        catch (Exception ex)
                        {
                            // The row's failure is written to the console and rethrown with only
                            // its message, which ends the search of this file.
                            Console.WriteLine(ex.Message);
                            throw new Exception(ex.Message);
                        }
                    }
                    // Order numbers are set here only when no location in this file is ambiguous.
                    // Otherwise Order keeps its default until Resolve numbers the valid entries.
                    if(_PDFSearchResults.FindAll(x=>x.ItIsValid == false).Count == 0)
                    {
                        int NumberOrder = 1;
                        SortResults(_PDFSearchResults, ref NumberOrder);
                    }
                    ResultsInfo.SaveConfig(new ResultsInfo()
                    {
                        Results = _results.Results                      
                    }, fileName);
                    // The document is closed explicitly before the using block disposes the
                    // processor.
                    DocumentProcessor.CloseDocument();
                }
                return _PDFSearchResults;
            }
            catch (Exception ex)
            {
                // The prefix reads SearchData, not the method name.
                throw new Exception("SearchData: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds every whole-word location of text and reports it with the page number of the
        /// original document. The first phase copies each page whose cached text contains text into
        /// a temporary PDF, recording original page numbers in copy order. The second phase runs
        /// FindText on that smaller document and maps pages back. For example, text on pages 2 and
        /// 5 gives PageWithText [2, 5], so a hit on temporary page 2 is reported as page 5.
        /// </summary>
        private List<CLS_PDFSearchResult_Info> SearchTextByPage(PdfDocumentProcessor documentProcessor, string text, PdfTextSearchParameters textSearchParameters, string FieldName = "")
        {
            try
            {
                // The temporary folder sits under the process's current directory and is created
                // on first use.
                string tempPath = Path.Combine(Environment.CurrentDirectory, @"ContaNetConfig\Processed", "Temp");
                if (Directory.Exists(tempPath) == false)
                    Directory.CreateDirectory(tempPath);
                // The name has a one-second resolution, so calls within the same second share a
                // path. Any existing file with that name is deleted first.
                string TempPDFPath = Path.Combine(tempPath, "TempPDF_" + DateTime.Now.ToString("yyyyMMddhhmmss") + ".pdf");
                if (File.Exists(TempPDFPath))
                    File.Delete(TempPDFPath);
                List<int> PageWithText = new List<int>();
                List<CLS_PDFSearchResult_Info> PDFSearchResultsPage;
                using (PdfDocumentProcessor DocumentProcessorTemp = new PdfDocumentProcessor())
                {
                    DocumentProcessorTemp.CreateEmptyDocument(TempPDFPath);
                    // PageAnterior makes sure a page is copied only once, however many times the
                    // text occurs on it.
                    int PageAnterior = -1;
                    for (int p = 0; p < TextPagesPDF.Count; p++)
                    {
                        try
                        {
                            string TextPDF = TextPagesPDF[p];
                            // Starting one length before zero makes the first pass search from
                            // index 0.
                            int indexQ = -text.Length;
                            do
                            {
                                // After a match, the next search starts past the matched text, so
                                // the loop advances through the page. It ends once IndexOf returns
                                // -1, and an empty text matches no page.
                                indexQ = indexQ + text.Length;
                                indexQ = TextPDF.IndexOf(text, indexQ, TextPDF.Length - indexQ, StringComparison.InvariantCultureIgnoreCase);
                                if (indexQ >= 0 && text.Length > 0)
                                {
                                    if(PageAnterior != p)
                                    {
                                        PageAnterior = p;
                                        // Text page p maps to the zero-based Pages index p - 1.
                                        DocumentProcessorTemp.Document.Pages.Add(documentProcessor.Document.Pages[p-1]);
                                        PageWithText.Add(p);
                                    }
                                }
                            } while (indexQ >= 0 && text.Length > 0);
                            indexQ = 0;
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("SearchTextByPage: " + ex.Message);
                        }
                    }
                }
                // The temporary document is read back through a new processor, and only after the
                // first processor is disposed.
                using (PdfDocumentProcessor DocumentProcessorTemp = new PdfDocumentProcessor())
                {
                    DocumentProcessorTemp.LoadDocument(TempPDFPath);
                    PDFSearchResultsPage = new List<CLS_PDFSearchResult_Info>();
                    PdfTextSearchResults _results = null;
                    do
                    {
                        // Successive FindText calls on the same processor continue from the
                        // previous match. The loop collects every whole-word occurrence until the
                        // status is no longer Found.
                        _results = DocumentProcessorTemp.FindText(text, textSearchParameters);
                        if (_results.Status == PdfTextSearchStatus.Found)
                        {
                            PDFSearchResultsPage.Add(new CLS_PDFSearchResult_Info()
                            {
                                FieldName = FieldName,
                                Value = text,
                                Page = PageWithText[_results.PageNumber-1],
                                Top = _results.Rectangles[0].Top,
                                Left = _results.Rectangles[0].Left,
                                Width = _results.Rectangles[0].Width,
                                Height = _results.Rectangles[0].Height,
                            });
                        }
                    } while (_results.Status == PdfTextSearchStatus.Found);
                }
                try
                {
                    File.Delete(TempPDFPath);
                }
                catch { }
                return PDFSearchResultsPage;
            }
            catch (Exception ex)
            {
                throw new Exception("SearchTextByPage: " + ex.Message);
            }
        }
        /// <summary>
        /// Collects every match of text in the whole document with FindText's default options,
        /// reporting the document's own page numbers. Each call continues from the processor's
        /// previous match, so the processor's search position affects which matches are returned.
        /// </summary>
        private List<CLS_PDFSearchResult_Info> SearchText(PdfDocumentProcessor documentProcessor, string text, string FieldName = "")
        {
            try
            {
                List<CLS_PDFSearchResult_Info> PDFSearchResultsPage = new List<CLS_PDFSearchResult_Info>();
                DevExpress.Pdf.PdfTextSearchResults results = null;
                do
                {
                    results = documentProcessor.FindText(text);

                    if (results.Status == DevExpress.Pdf.PdfTextSearchStatus.Found)
                    {
                        PDFSearchResultsPage.Add(new CLS_PDFSearchResult_Info()
                        {
                            FieldName = FieldName,
                            Value = text,
                            Page = results.PageNumber,
                            Top = results.Rectangles[0].Top,
                            Left = results.Rectangles[0].Left,
                            Width = results.Rectangles[0].Width,
                            Height = results.Rectangles[0].Height,
                        });
                    }
                }
                while (results.Status == DevExpress.Pdf.PdfTextSearchStatus.Found);
                return PDFSearchResultsPage;
            }
            catch (Exception ex)
            {
                throw new Exception("SearchText: " + ex.Message);
            }
        }
        /// <summary>
        /// Walks the document word by word and returns each word segment's text with its rectangle.
        /// A word with several rectangles yields one entry per segment, so a word broken across
        /// lines gives several entries.
        /// </summary>
        private List<Tuple<string, DevExpress.Pdf.PdfOrientedRectangle>> GetAllWords(string filePath)
        {
            try
            {
                List<Tuple<string, DevExpress.Pdf.PdfOrientedRectangle>> wordsWithCoordinates = new List<Tuple<string, DevExpress.Pdf.PdfOrientedRectangle>>();
                // Load a PDF document.
                using (DevExpress.Pdf.PdfDocumentProcessor documentProcessor = new DevExpress.Pdf.PdfDocumentProcessor())
                {
                    documentProcessor.LoadDocument(filePath);
                    // Obtain words and their coordinates from the document sequentially.
                    DevExpress.Pdf.PdfPageWord word = documentProcessor.NextWord();
                    while (word != null)
                    {
                        for (int i = 0; i < word.Rectangles.Count; i++)
                        {
                            DevExpress.Pdf.PdfOrientedRectangle fr = word.Rectangles[i];
                            wordsWithCoordinates.Add(new Tuple<string, DevExpress.Pdf.PdfOrientedRectangle>(word.Segments[i].Text, fr));
                        }
                        word = documentProcessor.NextWord();
                    }
                }
                return wordsWithCoordinates;
            }
            catch (Exception ex)
            {
                throw new Exception("GetAllWords: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps only the hits that sit on a line that looks like the report row, where a line is a
        /// page plus an exact Top value. With several fields, lines holding two different values
        /// win. Failing that, fallbacks look at the rarest value's neighbours in reading order.
        /// Then the key field filter and EvaluateSearches apply. With a single field, every hit's
        /// line qualifies. An empty result means the row is treated as not found.
        /// </summary>
        private List<CLS_PDFSearchResult_Info> ValidateSearches(List<CLS_PDFSearchResult_Info> results, PdfDocumentProcessor documentProcessor, List<CLS_PDFUtility.Field> Fields, string keyFieldName)
        {
            try
            {
                // Starts with every distinct (Top, Page) line among the hits. Tops must match
                // exactly, so values a fraction of a point apart count as different lines.
                List<Tuple<double, int>> Rows = results.GroupBy(x => new Tuple<double, int>(x.Top, x.Page)).Select(x => x.Key).ToList();
                List<CLS_PDFSearchResult_Info> _results = new List<CLS_PDFSearchResult_Info>();
                if (Fields.Count > 1)
                {
                    // Counts hits per distinct value and sorts by count, so listCountByList[0] is
                    // the rarest value, the one most likely to single out the row.
                    List<string> listValues = results.Select(x => x.Value).Distinct().ToList();
                    var listCountByList = new List<Tuple<string, int>>();
                    foreach (string iValue in listValues)
                        listCountByList.Add(new Tuple<string, int>(iValue, results.Count(x => x.Value == iValue)));
                    listCountByList = listCountByList.OrderBy(x => x.Item2).ToList();
                    if (listCountByList != null && listCountByList.Count > 1)
                    {
                        // Pairs each hit with hits of other values on the same line. For example,
                        // a date found at Top 700 and 500 on page 1 and an amount at Top 500 give
                        // one pair, so Rows becomes just (500, 1).
                        foreach (var iValue in listCountByList)
                        {
                            foreach (CLS_PDFSearchResult_Info iresult in results.FindAll(x => x.Value == iValue.Item1))
                            {
                                foreach (CLS_PDFSearchResult_Info iResultAux in results.FindAll(x => x.Top == iresult.Top && x.Page == iresult.Page && x.Value != iValue.Item1))
                                {
                                    // The check looks only at the partner's Top, Value and Page. A
                                    // hit with several partners is therefore added once per new
                                    // partner, and the grouping that follows removes the repeats.
                                    if (_results.Find(x => x.Top == iResultAux.Top && x.Value == iResultAux.Value && x.Page == iResultAux.Page) == null)
                                    {
                                        _results.Add(iresult);
                                        _results.Add(iResultAux);
                                    }
                                }
                            }
                        }
                        Rows = _results.GroupBy(x => new Tuple<double, int>(x.Top, x.Page)).Select(x => x.Key).ToList();
                    }
                    // From here results are in reading order, so the neighbour lookups below
                    // follow the page layout.
                    results = SortResults(results);
                    int r = 0;
                    List<CLS_PDFSearchResult_Info> iresultsFinal = new List<CLS_PDFSearchResult_Info>();
                    // Rows is empty here only when values exist but none share a line, and then
                    // the fallbacks below look for neighbours instead.
                    if (Rows == null || Rows.Count == 0)
                    {
                        _results = new List<CLS_PDFSearchResult_Info>();
                        if (listCountByList != null && listCountByList.Count > 1)
                        {
                            // Only the rarest value is examined; r skips every later value. A
                            // rarest-value hit is kept when the same page has other-value hits at
                            // or above its Top and at or below it.
                            foreach (var iValue in listCountByList)
                            {
                                if (r > 0)
                                    continue;
                                foreach (CLS_PDFSearchResult_Info iresult in results.FindAll(x => x.Value == iValue.Item1))
                                {
                                    CLS_PDFSearchResult_Info iResultAux = results.Find(x => x.Top >= iresult.Top && x.Page == iresult.Page && x.Value != iValue.Item1);
                                    CLS_PDFSearchResult_Info iResultAux2 = results.Find(x => x.Top <= iresult.Top && x.Page == iresult.Page && x.Value != iValue.Item1);
                                    if (iResultAux != null && iResultAux2 != null) 
                                    {                                            
                                        _results.Add(iresult);
                                    }
                                }
                                r++;
                            }
                            Rows = _results.GroupBy(x => new Tuple<double, int>(x.Top, x.Page)).Select(x => x.Key).ToList();
                        }
                        if (listCountByList != null && listCountByList.Count > 1)
                        {
                            r = 0;
                            // r always equals the index of iresult in results, because each branch
                            // adds one. That makes r - 1 and r + 1 its reading-order neighbours.
                            foreach (CLS_PDFSearchResult_Info iresult in results)
                            {
                                if (iresult.Value != listCountByList[0].Item1)
                                    r++;
                                else if (iresultsFinal.Find(x => x.Page == iresult.Page && x.Top == iresult.Top) != null)
                                    r++;
                                else
                                {
                                    // For the first hit in reading order, the hit is kept when the
                                    // next hit has a different value and the one after has the
                                    // same value as this hit.
                                    if (r == 0)
                                    {
                                        CLS_PDFSearchResult_Info iresultSiguiente = results.ElementAtOrDefault<CLS_PDFSearchResult_Info>(r + 1);
                                        CLS_PDFSearchResult_Info iresultSiguienteAux = results.ElementAtOrDefault<CLS_PDFSearchResult_Info>(r + 2);
                                        if (iresultSiguiente != null && iresultSiguienteAux != null)
                                        {
                                            if (iresultSiguiente.Value != iresult.Value && iresultSiguienteAux.Value == iresult.Value)
                                                _results.Add(iresult);
                                        }
                                    }
                                    else
                                    {
                                        // Otherwise the hit is kept only when the previous hit has
                                        // another value and lies on the adjacent page, which
                                        // covers a row split by a page break.
                                        CLS_PDFSearchResult_Info iresultAnterior = results.ElementAtOrDefault<CLS_PDFSearchResult_Info>(r - 1);
                                        CLS_PDFSearchResult_Info iresultSiguiente = results.ElementAtOrDefault<CLS_PDFSearchResult_Info>(r + 1);
                                        if (iresultAnterior != null && iresultSiguiente != null)
                                        {
                                            if (iresultAnterior.Value != iresult.Value && Math.Abs(iresultAnterior.Page - iresult.Page) == 1)
                                            {
                                                // All pages are measured against the crop box of the
                                                // first page, so this assumes every page has the
                                                // same height.
                                                // A match is kept when the previous hit is within
                                                // 100 points of the bottom of one page and this hit
                                                // is within 150 points of the top of the next page,
                                                // in bottom-up PDF coordinates. With a 792-point
                                                // page, that means Top > 642. This treats a movement
                                                // split across a page break as a single row.
                                                if (iresultAnterior.Top < 100 && iresult.Top > documentProcessor.Document.Pages[0].CropBox.Height - 150)
                                                    _results.Add(iresult);
                                            }
                                        }
                                    }
                                    r++;
                                }
                            }
                            Rows = _results.GroupBy(x => new Tuple<double, int>(x.Top, x.Page)).Select(x => x.Key).ToList();
                        }
                    }
                }

                // Collects every hit, of any value, on the lines that qualified, so the key field
                // filter below can choose among them.
                List<CLS_PDFSearchResult_Info> listFilter = new List<CLS_PDFSearchResult_Info>();
                if (Rows != null && Rows.Count > 0)
                {
                    foreach (Tuple<double, int> item in Rows)
                    {
                        listFilter.AddRange(results.Where(g => g.Top == item.Item1 && g.Page == item.Item2).ToList());
                    }

                    results = listFilter;
                    // With a key field, only that field's hits remain, so a line contributes the
                    // location of the key value.
                    if(!string.IsNullOrWhiteSpace(keyFieldName) && keyFieldName != "Solo Fila")
                        results = results.FindAll(x => x.FieldName == keyFieldName);
                    // A single remaining hit is returned as is. Two or more go to
                    // EvaluateSearches, which is told to reduce by line when no key field is in
                    // use.
                    if (results.Count > 1)
                        results = EvaluateSearches(documentProcessor, results, (string.IsNullOrWhiteSpace(keyFieldName) || keyFieldName == "Solo Fila"));

                    return results;
                }
                 
                return new List<CLS_PDFSearchResult_Info>();                
            }
            catch (Exception ex)
            {
                throw new Exception("ValidateSearches: " + ex.Message);
            }
        }       
        /// <summary>
        /// Returns hits in reading order: pages ascending and, within a page, Top descending,
        /// because PDF y grows upward. Tops 300 and 700 on page 1 and 500 on page 2 give (1, 700),
        /// (1, 300), (2, 500). Pages without hits add nothing.
        /// </summary>
        private List<CLS_PDFSearchResult_Info> SortResults(List<CLS_PDFSearchResult_Info> PDFSearchResultInfo)
        {
            try
            {
                List<CLS_PDFSearchResult_Info> results = PDFSearchResultInfo.OrderBy(l => l.Page).ThenBy(l => l.Top).ToList();
                if (results.Count == 0)
                    return results;
                var minPage = results.Min(x => x.Page);
                var maxPage = results.Max(x => x.Page);
                var resultsOrdered = new List<CLS_PDFSearchResult_Info>();
                for (int pagina = minPage; pagina <= maxPage; pagina++)
                {
                    foreach (CLS_PDFSearchResult_Info result in results.FindAll(x => x.Page == pagina).OrderByDescending(g => g.Top))
                        resultsOrdered.Add(result);
                }
                return resultsOrdered;
            }
            catch (Exception ex)
            {
                throw new Exception("SortResults: " + ex.Message);
            }
        }
        /// <summary>
        /// Drops hits whose surroundings show they are part of a longer string, then prefers hits
        /// that share a line with another value. When ItsRow is true it keeps one hit per line that
        /// holds at least two hits.
        /// </summary>
        private List<CLS_PDFSearchResult_Info> EvaluateSearches(PdfDocumentProcessor DocumentProcessor, List<CLS_PDFSearchResult_Info> SearchResults, bool ItsRow)
        {
            try
            {
                List<CLS_PDFSearchResult_Info> _results = new List<CLS_PDFSearchResult_Info>();
                foreach (var _result in SearchResults)
                {
                    // Reads the text along the hit's baseline from 2 points left of it to 2 points
                    // right of it, with Top minus Height taken as the baseline.
                    PdfDocumentPosition startPosition = new PdfDocumentPosition(_result.Page, new PdfPoint(_result.Left - 2, _result.Top - _result.Height));
                    PdfDocumentPosition endPosition = new PdfDocumentPosition(_result.Page, new PdfPoint(_result.Left + _result.Width + 2, _result.Top - _result.Height));
                    string text = DocumentProcessor.GetText(startPosition, endPosition);
                    text = text.Replace("\n", "").Replace("\r", "").Replace("@", "");
                    // After removing line breaks and "@", the text must be exactly as long as the
                    // value. A 6-character value "150.00" read as "$150.00" (7 characters) is
                    // dropped.
                    if (text.Length == _result.Value.Length)
                        _results.Add(_result);
                }
                List<CLS_PDFSearchResult_Info> _iresults = new List<CLS_PDFSearchResult_Info>();
                List<string> listValues = _results.Select(x => x.Value).Distinct().ToList();
                // Same line pairing as in ValidateSearches. If no two different values share a
                // line, the length-checked hits are returned unchanged.
                if (listValues != null && listValues.Count > 1)
                {
                    foreach (var iValue in listValues)
                    {
                        foreach (CLS_PDFSearchResult_Info iresult in _results.FindAll(x => x.Value == iValue))
                        {
                            foreach (CLS_PDFSearchResult_Info iResultAux in _results.FindAll(x => x.Top == iresult.Top && x.Page == iresult.Page && x.Value != iValue))
                            {
                                // The existence check combines iresult's Top with the partner's
                                // Value and Page.
                                if (_iresults.Find(x => x.Top == iresult.Top && x.Value == iResultAux.Value && x.Page == iResultAux.Page) == null)
                                {
                                    _iresults.Add(iresult);
                                    _iresults.Add(iResultAux);
                                }
                            }
                        }
                    }
                    if (_iresults == null || _iresults.Count == 0)
                        return _results;
                    _results = _iresults;
                }
                if (ItsRow)
                {
                    // _validResult keeps the list being enumerated. _results is only rebound to
                    // new lists inside the loop, so the enumeration is not disturbed.
                    List<CLS_PDFSearchResult_Info> _validResult = _results;
                    if (_validResult != null && _validResult.Count > 0)
                    {
                        foreach (var item in _validResult)
                        {
                            // Keeps the first hit of each line with at least two hits. For
                            // example, a date and an amount at Top 500 plus a lone amount at 300
                            // give just the date hit at 500. If no line has two hits, _results
                            // stays as it was.
                            List<Tuple<double, int>> validItems = _validResult.GroupBy(x => new Tuple<double, int>(x.Top, x.Page)).Where(g => g.Count() >= 2).Select(g => g.Key).ToList();
                            if (validItems != null && validItems.Count > 0)
                            {
                                _results = new List<CLS_PDFSearchResult_Info>();
                                foreach (var item2 in validItems)
                                {
                                    var rw = _validResult.FindAll(x => x.Page == item2.Item2 && x.Top == item2.Item1);
                                    _results.Add(rw[0]);
                                }
                            }
                        }
                    }
                }
                return _results;
            }
            catch (Exception ex)
            {
                throw new Exception("EvaluateSearches: " + ex.Message);
            }
        }
        /// <summary>
        /// Numbers valid hits in the same reading order as the other SortResults, starting at
        /// NumberOrder and leaving it one past the last number used. For example, with NumberOrder
        /// 1 and three valid hits, the hits get 1, 2, 3 and NumberOrder ends at 4. Order is set on
        /// the objects themselves, so every list holding them sees the numbers.
        /// </summary>
        private void SortResults(List<CLS_PDFSearchResult_Info> _PDFSearchResults, ref int NumberOrder)
        {
            try
            {
                List<CLS_PDFSearchResult_Info> results = _PDFSearchResults.FindAll(x => x.ItIsValid);
                if (results != null && results.Count > 0)
                {
                    results = results.OrderBy(l => l.Page).ThenBy(l => l.Top).ToList();
                    var minPage = results.Min(x => x.Page);
                    var maxPage = results.Max(x => x.Page);

                    for (int pagina = minPage; pagina <= maxPage; pagina++)
                    {
                        foreach (CLS_PDFSearchResult_Info iResult in results.FindAll(x => x.Page == pagina).OrderByDescending(g => g.Top))
                        {
                            iResult.Order = NumberOrder;
                            NumberOrder++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("SortResults: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes search outcomes into the report and sets each marking configuration's Text. Files
        /// are processed in the order their valid hits appear, and order numbers either continue
        /// across files or restart per file depending on typeSort. NumeracionPorValor then
        /// renumbers marks per distinct value of FieldName. An empty or null report does nothing.
        /// </summary>
        public void Resolve(DataTable dtReport, DataTable dtConflicts, List<CLS_MarkingConfiguration_Info> ListMarkingConfigurationInfo, CLS_PDFUtility.PDFTypeMarking typeMarking, CLS_PDFUtility.PDFSortType typeSort, string FieldName)
        {
            try
            {
                if (dtReport == null || !(dtReport.Rows.Count > 0))
                    return;

                List<string> listFiles = PDFSearchResults.Where(x => x.ItIsValid).Select(x => x.File).Distinct().ToList();
                int NumberOrder = 1;
                if (listFiles != null && listFiles.Count > 0)
                {
                    
                    foreach (string file in listFiles)
                    {
                        // With restart-per-file numbering, each file's first mark is 1. Otherwise
                        // numbering continues from the previous file.
                        if(typeSort == CLS_PDFUtility.PDFSortType.ReiniciarNumeracionPorArchivo)
                            NumberOrder = 1;
                        List<CLS_PDFSearchResult_Info> results = PDFSearchResults.FindAll(x => x.ItIsValid && x.File == file);
                        SortResults(results, ref NumberOrder);
                        foreach (CLS_PDFSearchResult_Info item in results)
                        {
                            DataRow[] rows;
                            if(!string.IsNullOrWhiteSpace(IdentifierColumnName))
                                rows = dtReport.Select("["+ IdentifierColumnName + "] = '" + Convert.ToString(item.Key).Replace("'", "''") + "'");
                            else 
                                rows = dtReport.Select(string.Format("No = {0}", item.Id));
                            foreach (var row in rows)
                            {
                                row["Encontrado"] = true;
                                row["OrdenDeBusqueda"] = item.Order;
                                row["Pagina"] = item.Page;
                                if (typeMarking == CLS_PDFUtility.PDFTypeMarking.NumeracionPorOrdenBusqueda)
                                {
                                    // The configuration is the one whose Id equals the hit's Id.
                                    // If none matches, FindIndex returns -1 and the indexer
                                    // throws. For example, prefix "M" and order 3 give "M3".
                                    var index = ListMarkingConfigurationInfo.FindIndex(x => x.Id == item.Id);
                                    string newMarkings = string.Format("{0}{1}", ListMarkingConfigurationInfo[index].Prefix, item.Order);
                                    row["MarcaEnPDF"] = newMarkings;
                                    ListMarkingConfigurationInfo[index].Text = newMarkings;
                                }
                                if (typeMarking == CLS_PDFUtility.PDFTypeMarking.MarcaDefault)
                                {
                                    // The mark is the row's own Marca value, copied both to the
                                    // report and to the configuration.
                                    row["MarcaEnPDF"] = Convert.ToString(row["Marca"]);
                                    ListMarkingConfigurationInfo.Find(x => x.Id == item.Id).Text = Convert.ToString(row["Marca"]);
                                }
                            }
                        }
                    }

                    if (typeMarking == CLS_PDFUtility.PDFTypeMarking.NumeracionPorValor)
                    {
                        List<string> uniqueValues = new List<string>();
                        DataTable dtSelected = null;
                        // Consecutivo numbers by value across all selected report rows, or across
                        // dtConflicts when none are selected. Other sort types number by value
                        // within each file separately.
                        if (typeSort == CLS_PDFUtility.PDFSortType.Consecutivo)
                        {
                            // The copy is taken after the loop above, so it already holds the new
                            // Encontrado and OrdenDeBusqueda values.
                            DataRow[] selectedRows = dtReport.Select("Seleccion = true");
                            dtSelected = selectedRows.Length > 0 ? selectedRows.CopyToDataTable() : null;
                            if (dtSelected != null && dtSelected.Rows.Count > 0)
                            {
                                foreach (DataRow item in dtSelected.Rows)
                                {
                                    string value = Convert.ToString(item[FieldName]);
                                    if (!uniqueValues.Exists(x => x == value))
                                        uniqueValues.Add(value);
                                }
                            }
                            else
                            {
                                dtSelected = dtConflicts;
                                foreach (DataRow item in dtSelected.Rows)
                                    if (!uniqueValues.Exists(x => x == Convert.ToString(item[FieldName])))
                                        uniqueValues.Add(Convert.ToString(item[FieldName]));
                            }
                            SortByColumn(dtReport, dtSelected, ListMarkingConfigurationInfo, FieldName, uniqueValues);
                        }
                        else
                        {
                            foreach (string file in listFiles)
                            {
                                // Report row numbers with a valid hit in this file. The list is
                                // never empty, because the file came from valid hits.
                                List<int> listIdFiles = PDFSearchResults.Where(x => x.ItIsValid && x.File == file).Select(x => x.Id).Distinct().ToList();
                                dtSelected = dtReport.Select("No in (" + string.Join(",", listIdFiles) + ")").CopyToDataTable();
                                uniqueValues = new List<string>();
                                foreach (DataRow item in dtSelected.Rows)
                                    if (!uniqueValues.Exists(x => x == Convert.ToString(item[FieldName])))
                                        uniqueValues.Add(Convert.ToString(item[FieldName]));
                                SortByColumn(dtReport, dtSelected, ListMarkingConfigurationInfo, FieldName, uniqueValues);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Resolve: " + ex.Message);
            }
        }

        /// <summary>
        /// Numbers found rows per distinct value in search order and writes "&lt;value&gt;
        /// &lt;n&gt;" as their mark. For example, value A found at orders 4 and 2 gives "A 1" to
        /// the order-2 row and "A 2" to the order-4 row. FieldName is put into the filter without
        /// brackets, so it must be a plain column name. Every numbered row needs a configuration
        /// with Id equal to its No, or Find returns null and setting Text throws.
        /// </summary>
        private void SortByColumn(DataTable dtReport, DataTable dtSelected, List<CLS_MarkingConfiguration_Info> ListMarkingConfigurationInfo, string FieldName, List<string> uniqueValues)
        {
            try
            {
                foreach (string uniqueValue in uniqueValues)
                {
                    Dictionary<int, int> results = new Dictionary<int, int>();
                    DataRow[] foundRows = dtSelected.Select(FieldName + "= '" + uniqueValue.Replace("'", "''") + "' AND ENCONTRADO = 1 ");
                    if (foundRows.Length == 0)
                        continue;
                    DataTable dtResult = foundRows.CopyToDataTable();
                    dtResult.DefaultView.Sort = "OrdenDeBusqueda ASC";
                    // ToTable(true) keeps only distinct rows, so identical copies of a row are
                    // numbered once.
                    dtResult = dtResult.DefaultView.ToTable(true);
                    int Nuevo = 1;
                    foreach (DataRow row in dtResult.Rows)
                    {
                        int NoRow = Convert.ToInt32(row["No"]);                       
                        // The report row is reached by position No - 1, which relies on No still
                        // matching row order.
                        string newMarkings = string.Format("{0} {1}", Convert.ToString(dtReport.Rows[Convert.ToInt32(row["No"]) - 1][FieldName]), Nuevo);
                        dtReport.Rows[NoRow - 1]["MarcaEnPDF"] = newMarkings;
                        ListMarkingConfigurationInfo.Find(x => x.Id == NoRow).Text = newMarkings;
                        Nuevo = Nuevo + 1;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("SortByColumn: " + ex.Message);
            }
        }

        /// <summary>
        /// Marks every file in the table that has a path, writes each result to a temporary path
        /// and then copies it to FolderPath under the row's FileName, recording the destination in
        /// FileAlterPath and FolderMarkedPDF. Failures, including a file row whose template is
        /// missing, stop the loop and send an ERROR event. Files copied before the failure stay
        /// where they were copied.
        /// </summary>
        public void MarkPDF(string FolderPath, DataTable dtFiles, List<CLS_MarkingConfiguration_Info> ListMarkingConfigurationInfo, bool SaveOnlyMarks = false, bool SaveFirstPage = false)
        {
            try
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SHOWSPLASH", MssgGral = "Por favor, espere un momento", MssgDet = "Obteniendo información" });
                int NoFile = 0;
                foreach (DataRow row in dtFiles.Rows)
                {                    
                    if (PDFSearchResults != null && PDFSearchResults.Count > 0 && !string.IsNullOrWhiteSpace(Convert.ToString(row["FilePath"])))
                    {
                        string PathDestinationPDF = Path.Combine(FolderPath, row["FileName"].ToString());
                        CLS_PDFUtility.TemplatePDFInfo Template = TemplatesPDFInfo.Templates.Find(x => x.TemplateName == Convert.ToString(row["SearchTemplate"]));
                        // Counts valid hits from every file, not just this row's. The inner call
                        // filters by FilePath itself.
                        List<int> listIdFiles = PDFSearchResults.Where(x => x.ItIsValid).Select(x => x.Id).Distinct().ToList();
                        CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SHOWSPLASH", MssgGral = string.Format("Archivo {0} de {1}", NoFile + 1, dtFiles.Rows.Count) });
                        string PathTmpDestinationPDF = ResultsInfo.PathFileNameTmp + "\\" + row["FileName"].ToString();
                        // The inner call overwrites the caller's CallBack-driven splash with its
                        // own progress text and uses the template's X position for PosicionPDF
                        // marks.
                        if (listIdFiles != null && listIdFiles.Count > 0)
                            MarkPDF(CallBack, ListMarkingConfigurationInfo, Convert.ToString(row["FilePath"]), PathTmpDestinationPDF, Template.LeftPositionPDF, SaveOnlyMarks, SaveFirstPage);
                        if (File.Exists(PathTmpDestinationPDF))
                        {
                            CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SHOWSPLASH", MssgDet = "Guardado PDF... " });
                            // Copy with overwrite replaces any earlier marked version in the
                            // destination folder.
                            File.Copy(PathTmpDestinationPDF, PathDestinationPDF, true);
                            row["FileAlterPath"] = PathDestinationPDF;
                            row["FolderMarkedPDF"] = FolderPath;
                            try
                            {
                                File.Delete(PathTmpDestinationPDF);
                            }
                            catch { }
                        }
                    }
                    NoFile++;
                }
                // The caller's table, now holding the output paths, becomes the instance's file
                // table.
                this.dtFiles = dtFiles;
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "FINISHED", MssgGral = "Proceso Finalizado Correctamente" });
            }
            catch (Exception ex)
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "ERROR", MssgError = "MarkPDF: " + ex.Message });
            }
        }

        /// <summary>
        /// Marks a single file at an explicit X position and writes it straight to newPDFFileName.
        /// Nothing is written when no valid hit exists.
        /// </summary>
        public void MarkPDF(string PathFile, string newPDFFileName, List<CLS_MarkingConfiguration_Info> ListMarkingConfigurationInfo, float PositionX, bool SaveOnlyMarks = false, bool SaveFirstPage = false)
        {
            try
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SHOWSPLASH", MssgGral = "Por favor, espere un momento", MssgDet = "Obteniendo información" });
                if (PDFSearchResults != null && PDFSearchResults.Count > 0)
                {
                    List<int> listIdFiles = PDFSearchResults.Where(x => x.ItIsValid).Select(x => x.Id).Distinct().ToList();
                    if (listIdFiles != null && listIdFiles.Count > 0)
                        MarkPDF(CallBack, ListMarkingConfigurationInfo, PathFile, newPDFFileName, PositionX, SaveOnlyMarks, SaveFirstPage);
                }
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "FINISHED", MssgGral = "Proceso Finalizado Correctamente" });
            }
            catch (Exception ex)
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "ERROR", MssgError = "MarkPDF: " + ex.Message });
            }
        }        

        /// <summary>
        /// Draws each valid hit of FilePath onto its page, optionally removes pages without hits,
        /// and saves to PathDestinationFile. Every hit needs a configuration whose Id equals its
        /// Id; a missing one makes the style access throw, and the error is rethrown with the
        /// MarkPDF prefix. Hits are matched to the file by exact path string.
        /// </summary>
        public void MarkPDF(CLS_BackgroundCallBack CallBack, List<CLS_MarkingConfiguration_Info> ConfigMarkPDF, string FilePath, string PathDestinationFile, float PositionX, bool SaveOnlyMarks = false, bool SaveFirstPage = false)
        {
            try
            {
                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SHOWSPLASH", MssgDet = "Obteniendo información" });
                using (DevExpress.Pdf.PdfDocumentProcessor pdfProcessor = new PdfDocumentProcessor())
                {
                    pdfProcessor.LoadDocument(FilePath);
                    int index = 1;
                    List<CLS_PDFSearchResult_Info> results = PDFSearchResults.FindAll(x => x.ItIsValid && x.File == FilePath);
                    foreach (CLS_PDFSearchResult_Info item in results)
                    {
                        try
                        {
                            CLS_MarkingConfiguration_Info utilityConfig = ConfigMarkPDF.Find(x => x.Id == item.Id);
                            if (results != null && results.Count > 0)
                            {
                                float topF = (float)item.Top;
                                float leftF = (float)item.Left;
                                float widthF = (float)item.Width;
                                float heightF = (float)item.Height;
                                // Hit pages are 1-based, while the Pages collection is zero-based.
                                DevExpress.Pdf.PdfPage page = pdfProcessor.Document.Pages[item.Page - 1];
                                CallBack.FireEvent(new CLS_BackgroundResponseInfo() { StepCustom = "SHOWSPLASH", MssgDet = string.Format("Escribiendo Marcas: {0} de {1}", index, results.Count) });
                                using (DevExpress.Pdf.PdfGraphics graphics = pdfProcessor.CreateGraphics())
                                {
                                    // A row band or underline is drawn only when the row style has
                                    // a fill or line color. An ARGB value of 0 counts as none.
                                    if (utilityConfig.Row != null && ( utilityConfig.Row.BackgroundColor != 0 || utilityConfig.Row.ColorLine != 0) )
                                        DrawRow(graphics, page, utilityConfig.Row, leftF, topF, widthF, heightF);                                    
                                    if (utilityConfig.Mark != null)
                                    {
                                        // This sets the position on the shared configuration
                                        // object, so the value stays on it after this call.
                                        utilityConfig.Mark.LeftPositionPDF = PositionX;
                                        DrawString(graphics, page, utilityConfig.Mark, utilityConfig.Text, leftF, topF, widthF, heightF);
                                    }
                                    // At 72 DPI one graphics unit equals one PDF point, so
                                    // coordinates taken from search results can be used directly.
                                    graphics.AddToPageForeground(page, 72, 72);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(ex.Message);
                        }
                        index++;
                    }
                    if (SaveOnlyMarks)
                    {
                        // Pages are deleted from the last one down, so deleting a page never
                        // shifts the numbers of pages not yet checked. With five pages, hits on 2
                        // and 4 and SaveFirstPage set, pages 5 and 3 are removed.
                        List<int> Pages = results.Where(x => x.ItIsValid && x.File == FilePath).Select(x => x.Page).Distinct().OrderByDescending(x => x).ToList();
                        if (SaveFirstPage && !Pages.Contains(1))
                            Pages.Add(1);
                        for (int p = pdfProcessor.Document.Pages.Count; p > 0; p--)
                            if (!Pages.Contains(p))
                                pdfProcessor.DeletePage(p);
                    }
                    pdfProcessor.SaveDocument(PathDestinationFile);
                    pdfProcessor.CloseDocument();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("MarkPDF: " + ex.Message);
            }
        }
        /// <summary>
        /// Highlights the hit's line across the page, not just the hit. The band runs from x = 50
        /// with width CropBox.Width - 100, a 50-point margin on each side; a 612-point-wide page
        /// gives a band from 50 to 562. PositionY is the hit's PDF Top, which counts upward from
        /// the bottom, so CropBox.Height - PositionY converts it to the top-down drawing
        /// coordinate.
        /// </summary>
        public void DrawRow(PdfGraphics Graphics, PdfPage Page, RowStyle RowStyle, float PositionX, float PositionY, float Width, float Height)
        {
            try
            {
                RectangleF r = new RectangleF();
                var iAncho = Page.CropBox.Width - 100;
                if (RowStyle.BackgroundColor != 0)
                {
                    SolidBrush brsFill = new SolidBrush(Color.FromArgb(RowStyle.BackgroundColor));
                    // Colors other than transparent and white are drawn with alpha 120 of 255,
                    // about 47% opaque, so the statement text stays readable underneath.
                    if( RowStyle.BackgroundColor != Color.Transparent.ToArgb() && RowStyle.BackgroundColor != Color.White.ToArgb() )
                        brsFill = new SolidBrush(Color.FromArgb(120, Color.FromArgb(RowStyle.BackgroundColor)));
                    r = new RectangleF(new PointF(50, (float)Page.CropBox.Height - PositionY), new SizeF((float)iAncho, Height));
                    Graphics.FillRectangle(brsFill, r);
                }
                // Only an exact Underline style draws more. It adds a 1-point line at the hit's
                // lower edge (Top - Height) in ColorLine. Other styles, and combined style flags,
                // fall to cases that draw nothing.
                switch (RowStyle.TextStyle)
                {
                    case FontStyle.Bold:
                        break;
                    case FontStyle.Italic:
                        break;
                    case FontStyle.Regular:
                        break;
                    case FontStyle.Strikeout:
                        break;
                    case FontStyle.Underline:
                        SolidBrush brsLine = new SolidBrush(Color.FromArgb(RowStyle.ColorLine));
                        PositionY = PositionY - Height;
                        r = new RectangleF(new PointF(50, (float)Page.CropBox.Height - PositionY), new SizeF((float)iAncho, 1));
                        Graphics.FillRectangle(brsLine, r);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("DrawRow: " + ex.Message);
            }
        }

        /// <summary>
        /// Draws the mark text next to the hit, with the anchor point chosen by MarkStyle.Position
        /// and converted from bottom-up PDF coordinates to top-down drawing coordinates. For
        /// example, Arriba with Top 700, Height 10 and page height 792 places the text at y = 82,
        /// one text height above the hit. An unrecognised position leaves the point at (0, 0), the
        /// top-left corner of the page.
        /// </summary>
        public void DrawString(PdfGraphics Graphics, PdfPage Page, MarkStyle MarkStyle, string Text, float PositionX, float PositionY, float Width, float Height)
        {
            try
            {
                PointF point = new PointF();
                // The font size is in pixels, and TextRenderer measures with the same font, so the
                // background box and the text share one unit.
                System.Drawing.Font sFont = new System.Drawing.Font(MarkStyle.TextFont, MarkStyle.TextSize, MarkStyle.TextStyle, GraphicsUnit.Pixel);
                // Row-style marks use the same 50-point margins as DrawRow, so Derecha lands at
                // the right edge of the band.
                if(MarkStyle.isRow)
                {
                    PositionX = 50;
                    Width = (float)Page.CropBox.Width - 100;
                }
                switch (MarkStyle.Position)
                {
                    case CLS_PDFUtility.Posicion.Arriba:
                        var _top = PositionY + Height;
                        point = new PointF(PositionX, (float)Page.CropBox.Height - _top);
                        break;
                    case CLS_PDFUtility.Posicion.Izquierda:
                        // The text's measured width is subtracted, so the mark ends where the hit
                        // begins.
                        var size = System.Windows.Forms.TextRenderer.MeasureText(Text, sFont);
                        point = new PointF(PositionX - size.Width, (float)Page.CropBox.Height - PositionY);
                        break;
                    case CLS_PDFUtility.Posicion.Derecha:
                        point = new PointF(PositionX + Width, (float)Page.CropBox.Height - PositionY);
                        break;
                    // The anchor moves down by the hit's height, to its lower edge.
                    case CLS_PDFUtility.Posicion.Abajo:
                        var top = PositionY - Height;
                        point = new PointF(PositionX, (float)Page.CropBox.Height - top);
                        break;
                    case CLS_PDFUtility.Posicion.PosicionPDF:
                        // The x position comes from the template or the caller through
                        // LeftPositionPDF, so marks form a column at a fixed position, aligned
                        // with the hit's top.
                        point = new PointF(MarkStyle.LeftPositionPDF, (float)Page.CropBox.Height - PositionY);
                        break;
                    default:
                        break;
                }
                // The background is filled first, under the mark's measured box. It uses the same
                // translucency rule as the row highlight.
                if (MarkStyle.BackgroundColor != 0)
                {
                    SolidBrush brsFill = new SolidBrush(Color.FromArgb(MarkStyle.BackgroundColor));
                    if (MarkStyle.BackgroundColor != Color.Transparent.ToArgb() && MarkStyle.BackgroundColor != Color.White.ToArgb())
                        brsFill = new SolidBrush(Color.FromArgb(120, Color.FromArgb(MarkStyle.BackgroundColor)));
                    Size size = System.Windows.Forms.TextRenderer.MeasureText(Text, sFont);
                    RectangleF r = new RectangleF(point, size);
                    Graphics.FillRectangle(brsFill, r);
                }
                SolidBrush brs = new SolidBrush(Color.FromArgb(MarkStyle.TextColor));
                Graphics.DrawString(Text, sFont, brs, point);
            }
            catch (Exception ex)
            {
                throw new Exception("DrawString: " + ex.Message);
            }
        }
    }
}
