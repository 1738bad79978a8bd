using System.Collections.Generic;
using System.Drawing;
using System.IO;
using LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.EntityLayer.PDFUtility;

namespace LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.BusinessLayer.PDFUtility
{
    /// <summary>How a found row is marked: a fill and/or a line, colours as ARGB ints (0 = none).</summary>
    public class RowStyle
    {
        public int BackgroundColor { get; set; }
        public int ColorLine { get; set; }
        public FontStyle TextStyle { get; set; }
    }

    /// <summary>How a label is written next to a found value or row.</summary>
    public class MarkStyle
    {
        public string TextFont { get; set; }
        public float TextSize { get; set; }
        public FontStyle TextStyle { get; set; }
        public bool isRow { get; set; }
        public CLS_PDFUtility.Posicion Position { get; set; }
        public float LeftPositionPDF { get; set; }
        public int TextColor { get; set; }
        public int BackgroundColor { get; set; }
    }

    /// <summary>
    /// A marking style. Imagen is the path of its preview picture; Text is the label that Resolve
    /// writes for a movement whose "No" is Id, Prefix what goes before its number.
    /// </summary>
    public class CLS_MarkingConfiguration_Info
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Imagen { get; set; }
        public RowStyle Row { get; set; }
        public MarkStyle Mark { get; set; }
        public string Text { get; set; }
        public string Prefix { get; set; }
    }

    /// <summary>The marking styles of the settings file FileNameConfig.</summary>
    public class CLS_MarkingConfiguration
    {
        public static string FileNameConfig = Path.Combine("ContaNetConfig", "MarkingConfiguration.xml");

        public List<CLS_MarkingConfiguration_Info> Configurations { get; set; } = new List<CLS_MarkingConfiguration_Info>();
    }
}
