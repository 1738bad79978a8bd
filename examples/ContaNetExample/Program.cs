/*
 * Marks a CSV file's movements in one statement PDF from the command line. ReadMovements turns the
 * CSV into a typed table, and the callback prints each reported step and captures the report table
 * from the SETDATASOURCE step. Main then points every file row at the single statement, selects
 * all report rows, searches, resolves the marks with one copy of the first marking style per
 * movement, and writes the marked PDFs. The exit code is 2 for missing arguments, 1 if any ERROR
 * step was reported, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.BusinessLayer.PDFUtility;
using LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.EntityLayer.PDFUtility;
using LORVAVEX.PROCNASA.BackgroundTask;

namespace LORVAVEX.MINETRA.Satelites.Examples
{
    /// <summary>
    /// Marks the movements of a CSV file (CuentaOrigen, FechaMovimientoBanco, Importe, ...) in a
    /// statement PDF, numbered in search order, and writes the marked copy into a folder. Runs from
    /// the folder that holds ContaNetConfig.
    /// </summary>
    public static class Program
    {
        private static DataTable ReadMovements(string csvPath)
        {
            string[] lines = File.ReadAllLines(csvPath);
            DataTable dt = new DataTable();
            // The first line is the header. Only FechaMovimientoBanco and Importe get typed
            // columns; every other column holds text.
            foreach (string column in lines[0].Split(','))
                dt.Columns.Add(column, column == "FechaMovimientoBanco" ? typeof(DateTime) : column == "Importe" ? typeof(decimal) : typeof(string));
            for (int i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i]))
                    continue;
                DataRow row = dt.NewRow();
                // Values are split on every comma, with no quoting. They are converted with the
                // invariant culture, so Importe needs a dot for decimals: "1500.50" gives 1500.50
                // on any machine.
                string[] values = lines[i].Split(',');
                for (int c = 0; c < values.Length; c++)
                    row[c] = dt.Columns[c].DataType == typeof(string) ? (object)values[c] : Convert.ChangeType(values[c], dt.Columns[c].DataType, System.Globalization.CultureInfo.InvariantCulture);
                dt.Rows.Add(row);
            }
            return dt;
        }

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Uso: ContaNetExample.exe <estado de cuenta.pdf> <movimientos.csv> <carpeta destino>");
                return 2;
            }
            // The statement path is made absolute here, against the current folder, before it is
            // stored in every file row.
            string statement = Path.GetFullPath(args[0]);
            string folder = Directory.CreateDirectory(args[2]).FullName;
            DataTable dtReport = null;
            bool failed = false;

            CLS_BackgroundCallBack callBack = new CLS_BackgroundCallBack();
            callBack.Response += (sender, info) =>
            {
                if (info.StepCustom == "SHOWSPLASH")
                    return;
                Console.WriteLine("{0}: {1}{2}", info.StepCustom, info.MssgGral ?? info.MssgError, info.StepCustom == "MARKROW" ? " fila " + info.IntValue + " encontrada=" + info.BoolValue : "");
                if (info.StepCustom == "SETDATASOURCE")
                    dtReport = info.TableValue;
                // The |= keeps failed true once any ERROR step arrives, whatever steps follow.
                failed |= info.StepCustom == "ERROR";
            };

            CLS_MarkingPDF marking = new CLS_MarkingPDF { CallBack = callBack, keyFieldName = "Importe" };
            string template = marking.LoadTemplates()[0];
            // StartConfiguration converts the movements (ConvertData) and lists one file row per
            // account and month; the user then points each row at its statement and template.
            marking.StartConfiguration(ReadMovements(args[1]));
            foreach (DataRow file in marking.dtFiles.Rows)
            {
                file["FilePath"] = statement;
                file["FileName"] = Path.GetFileName(statement);
                file["SearchTemplate"] = template;
            }
            // dtReport is set only by a SETDATASOURCE step reported during the earlier calls;
            // without one it is still null here.
            foreach (DataRow row in dtReport.Rows)
                row["Seleccion"] = true;

            marking.Find(dtReport);

            CLS_MarkingConfiguration_Info style = marking.MarkingConfigurationsInfo.Configurations[0];
            List<CLS_MarkingConfiguration_Info> configs = new List<CLS_MarkingConfiguration_Info>();
            // Each movement gets its own entry keyed by its No, which must hold an int for the
            // cast. Name, Row, Mark and Prefix are the first style's own objects, so all movements
            // are marked alike.
            foreach (DataRow row in dtReport.Rows)
                configs.Add(new CLS_MarkingConfiguration_Info { Id = (int)row["No"], Name = style.Name, Row = style.Row, Mark = style.Mark, Prefix = style.Prefix });
            marking.Resolve(dtReport, marking.dtDuplicates, configs, CLS_PDFUtility.PDFTypeMarking.NumeracionPorOrdenBusqueda, CLS_PDFUtility.PDFSortType.Consecutivo, "Importe");
            foreach (DataRow row in dtReport.Rows)
                Console.WriteLine("Movimiento {0}: encontrado={1} página={2} marca={3}", row["No"], row["Encontrado"], row["Pagina"], row["MarcaEnPDF"]);

            // The marked copies go into the destination folder; each file row's FileAlterPath is
            // then printed as its marked PDF.
            marking.MarkPDF(folder, marking.dtFiles, configs);
            foreach (DataRow file in marking.dtFiles.Rows)
                Console.WriteLine("PDF marcado: " + file["FileAlterPath"]);
            return failed ? 1 : 0;
        }
    }
}
