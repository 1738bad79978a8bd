using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.BusinessLayer.PDFUtility;
using LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.EntityLayer.PDFUtility;
using LORVAVEX.PROCNASA.BackgroundTask;
using Xunit;
using static LORVAVEX.MINETRA.Satelites.Tests.Statement;

namespace LORVAVEX.MINETRA.Satelites.Tests
{
    public class CLS_PDFProcessor_Tests
    {
        private readonly List<CLS_BackgroundResponseInfo> events = new List<CLS_BackgroundResponseInfo>();
        private readonly CLS_PDFProcessor processor = new CLS_PDFProcessor();

        public CLS_PDFProcessor_Tests()
        {
            processor.CallBack = CallBack(events);
        }

        [Fact]
        public void SearchDataFindsEachRowFillsTheTableAndCachesPositions()
        {
            string file = Write(new[] { Row("05/03/2023", "1,500.00"), Row("06/03/2023", "250.75") }, new[] { Row("07/03/2023", "99.00") });
            DataTable dt = processor.SearchData(processor.CallBack, Movements(true, "2023-03-05", 1500m, "2023-03-07", 99m), Fields(), "Importe", false, file);

            Assert.Equal(new[] { 1, 2 }, processor.PDFSearchResults.Select(r => r.Page));
            Assert.All(processor.PDFSearchResults, r => Assert.True(r.ItIsValid));
            Assert.Equal(new[] { 1, 2 }, dt.Rows.Cast<DataRow>().Select(r => (int)r["Id"]));
            Assert.Equal(300f, (float)dt.Rows[0]["Left"]);
            Assert.Equal(4, ResultsInfo.LoadConfig(Path.GetFileNameWithoutExtension(file)).Results.Count);
        }

        [Fact]
        public void AValueInsideALongerNumberIsNoHit()
        {
            string file = Write(new[] { Row("05/03/2023", "1,500.00"), Row("06/03/2023", "500.00") });
            processor.SearchData(processor.CallBack, Movements(true, "2023-03-06", 500m), Fields().GetRange(1, 1), "Importe", false, file);

            Assert.True(processor.PDFSearchResults.Single().ItIsValid);
        }

        [Fact]
        public void SecondSearchOfTheSameFileReusesTheCachedPositions()
        {
            string file = Write(new[] { Row("05/03/2023", "1,500.00") });
            DataTable lookUp = Movements(true, "2023-03-05", 1500m);
            processor.SearchData(processor.CallBack, lookUp, Fields(), "Importe", false, file);
            string key = Path.GetFileNameWithoutExtension(file);
            ResultsInfo cache = ResultsInfo.LoadConfig(key);
            cache.Results.ForEach(r => r.Left += 0.5);
            ResultsInfo.SaveConfig(cache, key);

            processor.SearchData(processor.CallBack, lookUp, Fields(), "Importe", false, file);

            Assert.Equal(300.5, processor.PDFSearchResults.Single().Left, 3);
        }

        [Fact]
        public void FindDataTableNumbersReadingOrderWhenEveryRowMatchedOnce()
        {
            string file = Write(new[] { Row("01/03/2023", "10.00"), Row("02/03/2023", "20.00") }, new[] { Row("03/03/2023", "30.00") });
            processor.FindDataTable(Movements(true, "2023-03-03", 30m, "2023-03-01", 10m, "2023-03-02", 20m), Fields(), "Importe", false, file);

            Assert.Equal(new[] { 3, 1, 2 }, processor.PDFSearchResults.OrderBy(r => r.Id).Select(r => r.Order));
            Assert.Equal(6, ResultsInfo.LoadConfig(Path.GetFileNameWithoutExtension(file)).Results.Count);
        }

        [Fact]
        public void WithTwoFieldsOnlyHitsSharingALineCount()
        {
            string file = Write(new[] { Row("05/03/2023", "10.00"), Row("01/03/2023", "1,500.00") }, new[] { Row("05/03/2023", "1,500.00") });
            processor.FindDataTable(Movements(true, "2023-03-05", 1500m), Fields(), "Importe", false, file);

            Assert.Equal(2, processor.PDFSearchResults.Single().Page);
        }

        [Fact]
        public void KeyFieldMarksItsValueWhileSoloFilaMarksTheRow()
        {
            string file = Write(new[] { Row("05/03/2023", "1,500.00") });
            processor.FindDataTable(Movements(true, "2023-03-05", 1500m), Fields(), "Importe", false, file);
            Assert.Equal(300, processor.PDFSearchResults.Single(r => r.ItIsValid).Left);

            processor.FindDataTable(Movements(true, "2023-03-05", 1500m), Fields(), "Solo Fila", true, file);
            Assert.Equal(150, processor.PDFSearchResults.Single(r => r.ItIsValid).Left);
        }

        [Fact]
        public void AValueFoundTwiceIsNotValidAndNothingGetsAnOrder()
        {
            string file = Write(new[] { Row("05/03/2023", "1,500.00"), Row("05/03/2023", "1,500.00"), Row("06/03/2023", "20.00") });
            processor.FindDataTable(Movements(true, "2023-03-05", 1500m, "2023-03-06", 20m), Fields(), "Importe", false, file);

            Assert.Equal(new[] { false, false }, processor.PDFSearchResults.Where(r => r.Id == 1).Select(r => r.ItIsValid));
            Assert.True(processor.PDFSearchResults.Single(r => r.Id == 2).ItIsValid);
            Assert.All(processor.PDFSearchResults, r => Assert.Equal(0, r.Order));
        }

        [Fact]
        public void MarkPDFDrawsEachResultAndKeepsThePagesFromTheFirstToTheLastMark()
        {
            string file = Write(new[] { Row("01/03/2023", "1.00") }, new[] { Row("02/03/2023", "20.00") }, new[] { Row("03/03/2023", "30.00") }, new[] { Row("04/03/2023", "4.00") });
            string output = Path.Combine(Folder, Path.GetRandomFileName() + ".pdf");
            processor.FindDataTable(Movements(true, "2023-03-02", 20m, "2023-03-03", 30m), Fields(), "Importe", false, file);
            var configs = new List<CLS_MarkingConfiguration_Info>
            {
                new CLS_MarkingConfiguration_Info { Id = 1, Text = "M1", Row = new RowStyle { BackgroundColor = Color.Yellow.ToArgb() },
                    Mark = new MarkStyle { TextFont = "Arial", TextSize = 8, Position = CLS_PDFUtility.Posicion.Izquierda, TextColor = Color.Red.ToArgb() } },
                new CLS_MarkingConfiguration_Info { Id = 2, Text = "M2", Row = new RowStyle { ColorLine = Color.Blue.ToArgb(), TextStyle = FontStyle.Underline },
                    Mark = new MarkStyle { TextFont = "Arial", TextSize = 8, Position = CLS_PDFUtility.Posicion.Derecha, BackgroundColor = Color.Green.ToArgb() } }
            };

            processor.MarkPDF(processor.CallBack, configs, file, output);

            List<string> pages = Pages(output);
            Assert.Equal(2, pages.Count);
            Assert.Contains("pagina 2", pages[0]);
            Assert.Contains("M1", pages[0]);
            Assert.Contains("M2", pages[1]);
            Assert.True(TextOverFills(output, 2));
            Assert.Equal(output, events.Last(e => e.StepCustom == "FINISHED").StrValue);
        }

        private DataTable Marks()
        {
            DataTable dt = new DataTable();
            foreach (string column in new[] { "No", "Marca", "Color", "LugarMarca", "Posicion", "TipoMarca", "ColorFila", "PosicionPDF" })
                dt.Columns.Add(column);
            dt.Rows.Add(1, "MARCA1", Color.Red.ToArgb(), "Fila", "Derecha", "Resaltar", Color.Yellow.ToArgb(), 0);
            dt.Rows.Add(2, "MARCA2", Color.Red.ToArgb(), "Campo", "Mal", "No aplica", 0, 0);
            dt.Rows.Add(3, "MARCA3", Color.Blue.ToArgb(), "Campo", "PosicionPDF", "Subrayado", Color.Blue.ToArgb(), 20);
            return dt;
        }

        [Fact]
        public void MarkPDFByTableSkipsABadRowAndMarksTheOthers()
        {
            string file = Write(new[] { Row("01/03/2023", "10.00"), Row("02/03/2023", "20.00"), Row("03/03/2023", "30.00") });
            string output = Path.Combine(Folder, Path.GetRandomFileName() + ".pdf");
            processor.FindDataTable(Movements(true, "2023-03-01", 10m, "2023-03-02", 20m, "2023-03-03", 30m), Fields(), "Importe", false, file);
            processor.ListFiles = new List<string>();

            processor.MarkPDF(processor.CallBack, Marks(), file, output);

            string text = Pages(output).Single();
            Assert.Contains("MARCA1", text);
            Assert.DoesNotContain("MARCA2", text);
            Assert.Contains("MARCA3", text);
            Assert.Equal(new[] { output }, processor.ListFiles);
            Assert.Equal("FINISHED", events.Last().StepCustom);
        }

        [Fact]
        public void WithoutListFilesEndsInAnErrorEvent()
        {
            string file = Write(new[] { Row("01/03/2023", "10.00") });
            processor.FindDataTable(Movements(true, "2023-03-01", 10m), Fields(), "Importe", false, file);

            processor.MarkPDF(processor.CallBack, Marks(), file, Path.Combine(Folder, Path.GetRandomFileName() + ".pdf"));

            Assert.Equal("ERROR", events.Last().StepCustom);
            Assert.StartsWith("MarkPDF: ", events.Last().MssgError);
        }
    }
}
