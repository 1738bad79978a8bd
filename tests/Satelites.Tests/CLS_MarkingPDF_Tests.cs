using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.BusinessLayer.PDFUtility;
using LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.EntityLayer.PDFUtility;
using LORVAVEX.PROCNASA.BackgroundTask;
using Npgsql;
using Xunit;
using static LORVAVEX.MINETRA.Satelites.Tests.Statement;

namespace LORVAVEX.MINETRA.Satelites.Tests
{
    /// <summary>Runs LoadFiles where the application's configuration has no ContaNET connection.</summary>
    public class WithoutContaNet : MarshalByRefObject
    {
        public DataTable LoadFiles()
        {
            return new CLS_MarkingPDF().LoadFiles(Movements(false, "2023-03-05", 1500m));
        }
    }

    [Collection("ContaNET")]
    public class CLS_MarkingPDF_Tests
    {
        private const string Template = "Estado de cuenta bancario";
        private readonly List<CLS_BackgroundResponseInfo> events = new List<CLS_BackgroundResponseInfo>();
        private readonly CLS_MarkingPDF marking = new CLS_MarkingPDF();

        public CLS_MarkingPDF_Tests()
        {
            marking.CallBack = CallBack(events);
            marking.keyFieldName = "Importe";
            marking.LoadTemplates();
            ContaNet("INSERT INTO Bancos VALUES ($1, $2) ON CONFLICT (Banco) DO UPDATE SET NombreBanco = EXCLUDED.NombreBanco", "072", "Banco de Prueba");
            ContaNet("INSERT INTO CuentasBancarias VALUES ($1, $2, $3) ON CONFLICT (NumeroCuenta) DO UPDATE SET Empresa = EXCLUDED.Empresa, Banco = EXCLUDED.Banco", "0123456", "E01", "072");
            ContaNet("DELETE FROM EstadosCuenta WHERE NumeroCuenta = $1", "0123456");
        }

        private static void ContaNet(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["ContaNET"].ConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                foreach (object value in values)
                    command.Parameters.Add(new NpgsqlParameter { Value = value });
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Keeps the statement file of account 0123456 for that month of 2023.</summary>
        private static string Register(int month, string file)
        {
            ContaNet("INSERT INTO EstadosCuenta VALUES ($1, $2, $3, $4, $5, $6)", "0123456", "E01", "072", month, 2023, file);
            return file;
        }

        /// <summary>StartConfiguration as a form runs it, then every movement selected and the template picked.</summary>
        private DataTable Configure(DataTable report, string template = Template)
        {
            marking.StartConfiguration(report);
            DataTable dtReport = events.Last(e => e.StepCustom == "SETDATASOURCE").TableValue;
            foreach (DataRow row in dtReport.Rows)
                row["Seleccion"] = true;
            foreach (DataRow row in marking.dtFiles.Rows)
                row["SearchTemplate"] = template;
            return dtReport;
        }

        /// <summary>One configuration of the shipped style per movement, as the form hands them on.</summary>
        private List<CLS_MarkingConfiguration_Info> Configs(DataTable dtReport, int style = 1)
        {
            CLS_MarkingConfiguration_Info shipped = marking.MarkingConfigurationsInfo.Configurations.Single(c => c.Id == style);
            return dtReport.Rows.Cast<DataRow>().Select(r => new CLS_MarkingConfiguration_Info
            {
                Id = (int)r["No"], Name = shipped.Name, Row = shipped.Row, Mark = shipped.Mark, Prefix = shipped.Prefix
            }).ToList();
        }

        private static string[] Column(DataTable dt, string column)
        {
            return dt.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[column])).ToArray();
        }

        [Fact]
        public void ConvertDataSetNumbersTheReportAndKeepsTheRelation()
        {
            DataSet ds = new DataSet();
            DataTable movimientos = ds.Tables.Add("Movimientos");
            movimientos.Columns.Add("IdMovimiento", typeof(int));
            movimientos.Rows.Add(10);
            movimientos.Rows.Add(20);
            DataTable detalles = ds.Tables.Add("Detalles");
            detalles.Columns.Add("IdMovimiento", typeof(int));
            detalles.Rows.Add(20);
            ds.Relations.Add("r", movimientos.Columns[0], detalles.Columns[0]);

            DataSet result = marking.ConvertData(ds);

            Assert.Equal(new[] { "No", "IdMovimiento", "Marca", "Encontrado", "OrdenDeBusqueda", "Pagina", "MarcaEnPDF" },
                result.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "1", "2" }, Column(result.Tables[0], "No"));
            Assert.Equal(new[] { "False", "False" }, Column(result.Tables[0], "Encontrado"));
            Assert.Single(result.Tables[0].Rows[1].GetChildRows("Detalles"));
        }

        [Fact]
        public void ConvertDataTableAddsSelectionAndNumbers()
        {
            DataTable result = marking.ConvertData(Movements(false, "2023-03-05", 1500m, "2023-03-06", 20m));

            Assert.Equal(new[] { "Seleccion", "No", "CuentaOrigen", "FechaMovimientoBanco", "Importe", "Marca", "Encontrado", "OrdenDeBusqueda", "Pagina", "MarcaEnPDF" },
                result.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "1", "2" }, Column(result, "No"));
            Assert.Equal(new[] { "False", "False" }, Column(result, "Seleccion"));
        }

        [Fact]
        public void LoadTemplatesListsTheTemplateNamesOrNoneWithoutTheFile()
        {
            Assert.Equal(new[] { Template }, marking.LoadTemplates());
            string shipped = CLS_PDFUtility.FileNameConfigTemplate;
            CLS_PDFUtility.FileNameConfigTemplate = "no-existe.xml";
            try
            {
                Assert.Empty(marking.LoadTemplates());
                Assert.Empty(marking.TemplatesPDFInfo.Templates);
            }
            finally
            {
                CLS_PDFUtility.FileNameConfigTemplate = shipped;
            }
        }

        [Fact]
        public void LoadMarkingConfigReadsEachStyleWithItsImage()
        {
            DataTable dt = marking.LoadMarkingConfig();

            Assert.Equal(new[] { "1", "2", "3" }, Column(dt, "Id"));
            Assert.All(dt.Rows.Cast<DataRow>(), r => Assert.Equal(0x89, ((byte[])r["Imagen"])[0]));
        }

        [Fact]
        public void LoadFilesFindsEachMonthsStatementInContaNet()
        {
            string file = Register(3, Write(new[] { Row("05/03/2023", "1,500.00") }));

            DataTable dt = marking.LoadFiles(Movements(false, "2023-03-05", 1500m, "2023-03-20", 20m, "2023-04-02", 30m));

            Assert.Equal(new[] { "0123456|Banco de Prueba|2023|03|MARZO|" + file + "|" + Path.GetFileName(file), "0123456|Banco de Prueba|2023|04|ABRIL||" },
                dt.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Take(7))));
        }

        [Fact]
        public void LoadFilesWithoutAContaNetConnectionGivesBlankFiles()
        {
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = Path.Combine(Folder, "sin-contanet.config") };
            File.WriteAllText(setup.ConfigurationFile, "<configuration />");
            AppDomain domain = AppDomain.CreateDomain("SinContaNET", null, setup);
            try
            {
                var runner = (WithoutContaNet)domain.CreateInstanceAndUnwrap(typeof(WithoutContaNet).Assembly.FullName, typeof(WithoutContaNet).FullName);
                Assert.Equal("0123456||2023|03|MARZO||", string.Join("|", runner.LoadFiles().Rows[0].ItemArray.Take(7)));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void StartConfigurationReportsItsStepsAndAMissingStatement()
        {
            Register(3, Write(new[] { Row("05/03/2023", "1,500.00") }));

            marking.StartConfiguration(Movements(false, "2023-03-05", 1500m, "2023-04-02", 30m));

            Assert.Equal(new[] { "SHOWSPLASH", "SETDATASOURCE", "SETMARKS", "CONFIGCOMPLETED" }, events.Select(e => e.StepCustom));
            Assert.Equal(2, events[1].TableValue.Rows.Count);
            Assert.Equal(3, events[2].TableValue.Rows.Count);
            Assert.True(events[3].BoolValue);
        }

        [Fact]
        public void GetEstadosCuentaExcelGivesOneFileRowPerAccount()
        {
            DataTable report = Movements(false, "2023-03-05", 1500m, "2023-03-06", 20m);
            report.Rows.Add("999", DateTime.Parse("2023-03-07"), 5m);
            marking.CreateTableFilesExcel();

            marking.GetEstadosCuentaExcel(report, "CuentaOrigen");

            Assert.Equal(new[] { "0123456", "999" }, Column(marking.dtFiles, "AccountNumber"));
        }

        [Fact]
        public void ConvertTextToReencodesOrGivesBlank()
        {
            Assert.Equal("Depósito", marking.ConvertTextTo("Depósito", "utf-8", "ISO-8859-1"));
            Assert.Equal("Dep?sito", marking.ConvertTextTo("Depósito", "utf-8", "us-ascii"));
            Assert.Equal("", marking.ConvertTextTo(" "));
            Assert.Equal("", marking.ConvertTextTo("Depósito", "utf-8", "no-existe"));
        }

        [Fact]
        public void FindSearchesTheSelectedMovementsUpToTheLastPage()
        {
            Register(3, Write(new[] { Row("05/03/2023", "1,500.00"), Row("06/03/2023", "20.00") }, new[] { Row("07/03/2023", "30.00") }));
            DataTable dtReport = Configure(Movements(false, "2023-03-05", 1500m, "2023-03-06", 20m, "2023-03-07", 30m));
            dtReport.Rows[1]["Seleccion"] = false;

            marking.Find(dtReport);

            Assert.Equal(new[] { "1:1", "3:2" }, marking.PDFSearchResults.Select(r => r.Id + ":" + r.Page));
            Assert.Equal(new[] { 0, 2 }, events.Where(e => e.StepCustom == "MARKROW" && e.BoolValue).Select(e => e.IntValue));
            Assert.Empty(events.Last(e => e.StepCustom == "FINISHEDSEARCH").TableValue.Rows);
        }

        [Fact]
        public void FindBySpreadsheetColumnSearchesEachAccountsStatement()
        {
            string file = Write(new[] { Row("05/03/2023", "1,500.00"), Row("06/03/2023", "20.00") });
            DataTable dtReport = marking.ConvertData(Movements(false, "2023-03-05", 1500m, "2023-03-06", 20m));
            marking.CreateTableFilesExcel();
            marking.GetEstadosCuentaExcel(dtReport, "CuentaOrigen");
            marking.dtFiles.Rows[0]["FilePath"] = file;
            marking.dtFiles.Rows[0]["SearchTemplate"] = Template;
            marking.IdentifierColumnName = "No";

            marking.Find(dtReport, "CuentaOrigen");

            Assert.Equal(new[] { "1", "2" }, marking.PDFSearchResults.Select(r => r.Key));
            Assert.Equal("FINISHEDSEARCH", events.Last().StepCustom);
        }

        [Fact]
        public void FindDataTableSearchesOneStatementAndHandsOnDuplicates()
        {
            string file = Write(new[] { Row("05/03/2023", "1,500.00"), Row("06/03/2023", "20.00"), Row("06/03/2023", "20.00") });
            DataTable dt = marking.ConvertData(Movements(false, "2023-03-05", 1500m, "2023-03-06", 20m));
            marking.Fields = marking.TemplatesPDFInfo.Templates[0].Fields;

            marking.FindDataTable(file, "0123456", dt);

            Assert.Equal(new[] { "1:True", "2:False", "2:False" }, marking.PDFSearchResults.Select(r => r.Id + ":" + r.ItIsValid));
            CLS_BackgroundResponseInfo finished = events.Last();
            Assert.Equal("FINISHEDSEARCH", finished.StepCustom);
            Assert.Equal(new[] { "2" }, Column(finished.TableValue, "No"));
            Assert.Equal(new[] { "2" }, Column(marking.dtDuplicates, "No"));
        }

        [Fact]
        public void AnAmountInsideALongerAmountIsNotFound()
        {
            string file = Write(new[] { Row("05/03/2023", "1,500.00") });
            marking.Fields = marking.TemplatesPDFInfo.Templates[0].Fields;

            marking.FindDataTable(file, "0123456", marking.ConvertData(Movements(false, "2023-03-05", 500m)));

            Assert.Empty(marking.PDFSearchResults);
        }

        /// <summary>Three movements in March's statement and one in April's, found by Find.</summary>
        private DataTable FindInTwoStatements()
        {
            Register(3, Write(new[] { Row("05/03/2023", "1,500.00"), Row("06/03/2023", "20.00"), Row("07/03/2023", "1,500.00") }));
            Register(4, Write(new[] { Row("01/04/2023", "1,500.00") }));
            DataTable dtReport = Configure(Movements(false, "2023-03-06", 20m, "2023-03-05", 1500m, "2023-03-07", 1500m, "2023-04-01", 1500m));
            foreach (DataRow row in dtReport.Rows)
                row["Marca"] = "X" + row["No"];
            marking.Find(dtReport);
            return dtReport;
        }

        [Theory]
        [InlineData(CLS_PDFUtility.PDFTypeMarking.NumeracionPorOrdenBusqueda, CLS_PDFUtility.PDFSortType.Consecutivo, "M2|M1|M3|M4")]
        [InlineData(CLS_PDFUtility.PDFTypeMarking.NumeracionPorOrdenBusqueda, CLS_PDFUtility.PDFSortType.ReiniciarNumeracionPorArchivo, "M2|M1|M3|M1")]
        [InlineData(CLS_PDFUtility.PDFTypeMarking.MarcaDefault, CLS_PDFUtility.PDFSortType.Consecutivo, "X1|X2|X3|X4")]
        [InlineData(CLS_PDFUtility.PDFTypeMarking.NumeracionPorValor, CLS_PDFUtility.PDFSortType.Consecutivo, "20 1|1500 1|1500 2|1500 3")]
        [InlineData(CLS_PDFUtility.PDFTypeMarking.NumeracionPorValor, CLS_PDFUtility.PDFSortType.ReiniciarNumeracionPorArchivo, "20 1|1500 1|1500 2|1500 1")]
        public void ResolveMarksEachFoundMovement(CLS_PDFUtility.PDFTypeMarking typeMarking, CLS_PDFUtility.PDFSortType sortType, string marks)
        {
            DataTable dtReport = FindInTwoStatements();
            List<CLS_MarkingConfiguration_Info> configs = Configs(dtReport);

            marking.Resolve(dtReport, marking.dtDuplicates, configs, typeMarking, sortType, "Importe");

            Assert.Equal(marks, string.Join("|", Column(dtReport, "MarcaEnPDF")));
            Assert.Equal(marks, string.Join("|", configs.Select(c => c.Text)));
            Assert.Equal(new[] { "True", "True", "True", "True" }, Column(dtReport, "Encontrado"));
            Assert.Equal(new[] { "1", "1", "1", "1" }, Column(dtReport, "Pagina"));
        }

        [Fact]
        public void MarkPDFWritesAMarkedCopyOfEachStatementInTheFolder()
        {
            DataTable dtReport = FindInTwoStatements();
            List<CLS_MarkingConfiguration_Info> configs = Configs(dtReport);
            marking.Resolve(dtReport, marking.dtDuplicates, configs, CLS_PDFUtility.PDFTypeMarking.NumeracionPorOrdenBusqueda, CLS_PDFUtility.PDFSortType.Consecutivo, "Importe");
            string folder = Directory.CreateDirectory(Path.Combine(Folder, Guid.NewGuid().ToString("N"))).FullName;

            marking.MarkPDF(folder, marking.dtFiles, configs);

            Assert.Equal("FINISHED", events.Last().StepCustom);
            Assert.Equal(new[] { folder, folder }, Column(marking.dtFiles, "FolderMarkedPDF"));
            string[] marked = Column(marking.dtFiles, "FileAlterPath");
            Assert.Equal(Path.Combine(folder, Column(marking.dtFiles, "FileName")[0]), marked[0]);
            Assert.Contains("M3", Pages(marked[0]).Single());
            Assert.Contains("M4", Pages(marked[1]).Single());
        }

        [Fact]
        public void MarkPDFMarksOneStatement()
        {
            DataTable dtReport = FindInTwoStatements();
            List<CLS_MarkingConfiguration_Info> configs = Configs(dtReport, 3);
            marking.Resolve(dtReport, marking.dtDuplicates, configs, CLS_PDFUtility.PDFTypeMarking.MarcaDefault, CLS_PDFUtility.PDFSortType.Consecutivo, "Importe");
            string output = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".pdf");

            marking.MarkPDF(Convert.ToString(marking.dtFiles.Rows[1]["FilePath"]), output, configs, 20);

            Assert.Equal("FINISHED", events.Last().StepCustom);
            Assert.Contains("X4", Pages(output).Single());
            Assert.True(TextOverFills(output, 1));
        }

        [Fact]
        public void AStyleWithOnlyARowStyleMarksTheRow()
        {
            string file = Register(3, Write(new[] { Row("05/03/2023", "1,500.00") }));
            DataTable dtReport = Configure(Movements(false, "2023-03-05", 1500m));
            marking.Find(dtReport);
            List<CLS_MarkingConfiguration_Info> configs = Configs(dtReport);
            configs.ForEach(c => c.Mark = null);
            string output = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".pdf");

            marking.MarkPDF(file, output, configs, 20);

            Assert.Equal("FINISHED", events.Last().StepCustom);
            Assert.False(TextOverFills(output, 1));
        }

        [Fact]
        public void AMovementFoundTwiceIsListedInDuplicatesAndGetsNoMark()
        {
            string file = Register(3, Write(new[] { Row("05/03/2023", "1,500.00"), Row("05/03/2023", "1,500.00"), Row("06/03/2023", "20.00") }));
            DataTable dtReport = Configure(Movements(false, "2023-03-05", 1500m, "2023-03-06", 20m));
            marking.Find(dtReport);
            List<CLS_MarkingConfiguration_Info> configs = Configs(dtReport);
            marking.Resolve(dtReport, marking.dtDuplicates, configs, CLS_PDFUtility.PDFTypeMarking.NumeracionPorOrdenBusqueda, CLS_PDFUtility.PDFSortType.Consecutivo, "Importe");
            string output = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".pdf");
            marking.MarkPDF(file, output, configs, 20);

            Assert.Equal(new[] { "1" }, Column(events.Last(e => e.StepCustom == "FINISHEDSEARCH").TableValue, "No"));
            Assert.Equal(new[] { "", "M1" }, Column(dtReport, "MarcaEnPDF"));
            Assert.Equal(1, Pages(output).Single().Split(new[] { "M1" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void IdentifierColumnMarksEveryRowSharingTheIdentifier()
        {
            Register(3, Write(new[] { Row("05/03/2023", "1,500.00"), Row("06/03/2023", "20.00") }));
            DataTable report = Movements(false, "2023-03-05", 1500m, "2023-03-05", 1500m, "2023-03-06", 20m);
            report.Columns.Add("Folio");
            report.Rows[0]["Folio"] = report.Rows[1]["Folio"] = "F-1";
            report.Rows[2]["Folio"] = "F-2";
            DataTable dtReport = Configure(report);
            marking.IdentifierColumnName = "Folio";
            marking.Find(dtReport);

            marking.Resolve(dtReport, marking.dtDuplicates, Configs(dtReport), CLS_PDFUtility.PDFTypeMarking.NumeracionPorOrdenBusqueda, CLS_PDFUtility.PDFSortType.Consecutivo, "Importe");

            Assert.Equal(new[] { 1, 3 }, marking.PDFSearchResults.Select(r => r.Id));
            Assert.Equal(new[] { "M1", "M1", "M2" }, Column(dtReport, "MarcaEnPDF"));
        }

        [Theory]
        [InlineData(false, "pagina 3")]
        [InlineData(true, "pagina 1|pagina 3")]
        public void SaveOnlyMarksKeepsTheMarkedPagesAndTheFirstOnRequest(bool saveFirstPage, string pages)
        {
            string file = Register(3, Write(new[] { Row("01/03/2023", "1.00") }, new[] { Row("02/03/2023", "2.00") }, new[] { Row("03/03/2023", "3.00") }));
            DataTable dtReport = Configure(Movements(false, "2023-03-03", 3m));
            marking.Find(dtReport);
            string output = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".pdf");

            marking.MarkPDF(file, output, Configs(dtReport), 20, true, saveFirstPage);

            Assert.Equal(pages, string.Join("|", Pages(output).Select(p => p.Split('\r')[0].Substring(17))));
        }

        [Fact]
        public void AFileRowWithAnUnknownTemplateEndsInAnError()
        {
            Register(3, Write(new[] { Row("05/03/2023", "1,500.00") }));
            DataTable dtReport = Configure(Movements(false, "2023-03-05", 1500m), "No existe");

            marking.Find(dtReport);

            Assert.Equal("ERROR", events.Last().StepCustom);
            Assert.StartsWith("Find: ", events.Last().MssgError);
        }
    }
}
