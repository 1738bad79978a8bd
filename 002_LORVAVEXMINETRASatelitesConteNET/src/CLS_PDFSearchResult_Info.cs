using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.EntityLayer.PDFUtility
{
    /// <summary>
    /// One place in a statement where a movement's value was found. Id is the movement's "No";
    /// Top and Height are in PDF points, y growing upward.
    /// </summary>
    public class CLS_PDFSearchResult_Info
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public int Page { get; set; }
        public double Top { get; set; }
        public double Left { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Value { get; set; }
        public string FieldName { get; set; }
        public bool ItIsValid { get; set; }
        public string File { get; set; }
        public int Order { get; set; }
    }

    /// <summary>
    /// The positions found in one statement file, cached under ContaNetConfig\Processed so that
    /// later searches of the same file reuse them.
    /// </summary>
    public class ResultsInfo
    {
        public List<CLS_PDFSearchResult_Info> Results { get; set; } = new List<CLS_PDFSearchResult_Info>();

        private static readonly string PathProcessed = Path.Combine("ContaNetConfig", "Processed");

        /// <summary>The temporary results folder; it exists once read.</summary>
        public static string PathFileNameTmp
        {
            get { return Directory.CreateDirectory(Path.Combine(PathProcessed, "Tmp")).FullName; }
        }

        /// <summary>The cached results of that file, or a new empty set when there are none.</summary>
        public static ResultsInfo LoadConfig(string fileName)
        {
            try
            {
                return CLS_PDFUtility.LoadConfig<ResultsInfo>(Path.Combine(PathProcessed, fileName + ".xml")) ?? new ResultsInfo();
            }
            catch (Exception ex)
            {
                throw new Exception("LoadConfig: " + ex.Message);
            }
        }

        public static void SaveConfig(ResultsInfo info, string fileName)
        {
            try
            {
                Directory.CreateDirectory(PathProcessed);
                using (StreamWriter writer = new StreamWriter(Path.Combine(PathProcessed, fileName + ".xml")))
                    new XmlSerializer(typeof(ResultsInfo)).Serialize(writer, info);
            }
            catch (Exception ex)
            {
                throw new Exception("SaveConfig: " + ex.Message);
            }
        }
    }
}
