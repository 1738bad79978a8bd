using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.EntityLayer.PDFUtility
{
    public class CLS_PDFUtility
    {
        /// <summary>Where a label goes relative to the value found.</summary>
        public enum Posicion
        {
            Arriba,
            Izquierda,
            Derecha,
            Abajo,
            PosicionPDF
        }

        /// <summary>What a mark covers: the value found, or the whole row.</summary>
        public enum PDFBrandPlace
        {
            Campo,
            Fila
        }

        /// <summary>Line marks; every one is above 0, which stands for "No aplica".</summary>
        public enum PDFTypeMark
        {
            Subrayado = 1,
            Resaltar = 2,
            Tachado = 3
        }

        public enum PDFTypeMarking
        {
            MarcaDefault,
            NumeracionPorOrdenBusqueda,
            NumeracionPorValor
        }

        public enum PDFSortType
        {
            Consecutivo,
            ReiniciarNumeracionPorArchivo
        }

        /// <summary>
        /// A column of the movements searched in the statement. Format and Type (a .NET type name
        /// such as System.Decimal) give the text the statement prints for its value.
        /// </summary>
        public class Field
        {
            public string Name { get; set; }
            public string Format { get; set; }
            public string Type { get; set; }
            public bool Selected { get; set; }
        }

        /// <summary>One place where a value was found; Top and Height in PDF points.</summary>
        public class Result
        {
            public string FieldName { get; set; }
            public string Value { get; set; }
            public int Page { get; set; }
            public double Top { get; set; }
            public double Left { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
        }

        public class TemplatePDFInfo
        {
            public string TemplateName { get; set; }
            public List<Field> Fields { get; set; } = new List<Field>();
            public string Encoding { get; set; }
            public float LeftPositionPDF { get; set; }
        }

        public class TemplatesPDFInfo
        {
            public List<TemplatePDFInfo> Templates { get; set; } = new List<TemplatePDFInfo>();
        }

        public static string FileNameConfigTemplate = Path.Combine("ContaNetConfig", "TemplatesPDF.xml");

        /// <summary>Reads an XML settings file; null when the file does not exist.</summary>
        public static T LoadConfig<T>(string fileName) where T : class
        {
            try
            {
                if (!File.Exists(fileName))
                    return null;
                using (StreamReader reader = new StreamReader(fileName))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
            catch (Exception ex)
            {
                throw new Exception("LoadConfig: " + ex.Message);
            }
        }

        /// <summary>
        /// The value as a statement prints it: 1500.5 of type System.Decimal with "#,##0.00" gives
        /// "1,500.50"; without a format the value is returned unchanged.
        /// </summary>
        public static string GetFormat(string value, string format, string type)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(format))
                    return value;
                object typedValue = Convert.ChangeType(value, System.Type.GetType(type));
                return typedValue is IFormattable formattable ? formattable.ToString(format, CultureInfo.InvariantCulture) : value;
            }
            catch (Exception ex)
            {
                throw new Exception("GetFormat: " + ex.Message);
            }
        }
    }
}
