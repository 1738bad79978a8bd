/*
 * Creates the InfoSAT function, the index and the GeneraEdosCta procedure in that order, printing
 * a line after each call returns. Any exception stops the remaining steps, prints its message and
 * gives exit code 1.
 */
using System;
using LORVAVEX.MINETRA.Satelites.InvertXMLCore.BusinessLayer;

namespace LORVAVEX.MINETRA.Satelites.Examples
{
    /// <summary>
    /// Installs the InfoSAT database objects for the accounting system named on the command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                // With no argument, the accounting system code defaults to ctb01.
                string AccountSystemCode = args.Length > 0 ? args[0] : "ctb01";
                CLS_ScriptsInfoSAT_BAL scripts = new CLS_ScriptsInfoSAT_BAL();
                scripts.ExecuteScript_fnt_SaldoInicial_CveCtaContable_InfoSAT_ESALDO(AccountSystemCode);
                Console.WriteLine("Función fnt_SaldoInicial_CveCtaContable_InfoSAT_ESALDO creada sobre " + AccountSystemCode + ".ESALDO");
                scripts.Execute_createIndex_Poliza_CveCtaContableNumReferencia();
                Console.WriteLine("Índice IX_Poliza_CveCtaContable_NumReferencia creado");
                scripts.ExecuteScript_GeneraEdosCta();
                Console.WriteLine("Procedimiento GeneraEdosCta creado");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
