/*
 * Passes three database script operations from the business layer to CLS_ScriptsInfoSAT_DAL. Each
 * method builds a new DAL object per call, so no state is shared between calls or methods. Any
 * failure is written to the console with a class-and-method prefix and thrown again as a new
 * Exception.
 */
using System;
using LORVAVEX.MINETRA.Satelites.InvertXMLCore.DataLayer;

namespace LORVAVEX.MINETRA.Satelites.InvertXMLCore.BusinessLayer
{
    public class CLS_ScriptsInfoSAT_BAL
    {
        public CLS_ScriptsInfoSAT_BAL()
        {
        }

        /// <summary>
        /// Passes AccountSystemCode to the DAL method of the same name unchanged, with no null or
        /// empty check here.
        /// </summary>
        public void ExecuteScript_fnt_SaldoInicial_CveCtaContable_InfoSAT_ESALDO(string AccountSystemCode)
        {
            try {
                var objScripts = new CLS_ScriptsInfoSAT_DAL();
                objScripts.ExecuteScript_fnt_SaldoInicial_CveCtaContable_InfoSAT_ESALDO(AccountSystemCode);
            }
            catch (Exception ex){
                var Error = string.Format("CLS_ScriptsInfoSAT_BAL.ExecuteScript_fnt_SaldoInicial_CveCtaContable_ESALDO: {0}", ex.Message);
                Console.WriteLine(Error);
                // Only the formatted message reaches the caller; the original exception type and
                // stack trace are not kept.
                throw new Exception(Error);
            }
        }

        public void Execute_createIndex_Poliza_CveCtaContableNumReferencia()
        {
            try {
                var objScripts = new CLS_ScriptsInfoSAT_DAL();
                objScripts.Execute_createIndex_Poliza_CveCtaContableNumReferencia();
            }
            catch (Exception ex){
                var Error =
                    string.Format("CLS_ScriptsInfoSAT_BAL.Execute_createIndex_Poliza_CveCtaContableNumReferencia: {0}",
                        ex.Message);
                Console.WriteLine(Error);
                throw new Exception(Error);
            }
        }
        public void ExecuteScript_GeneraEdosCta() {
            try {
                var objScripts = new CLS_ScriptsInfoSAT_DAL();
                // The DAL method called here has a different name,
                // CreateStoredProcedureGeneraEdosCta.
                objScripts.CreateStoredProcedureGeneraEdosCta();
            }
            catch (Exception ex)
            {
                var Error = string.Format("CLS_ScriptsInfoSAT_BAL.ExecuteScript_GeneraEdosCta: {0}", ex.Message);
                Console.WriteLine(Error);
                throw new Exception(Error);
            }
        }
    }
}
