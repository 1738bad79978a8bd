using System;
using System.Configuration;
using Npgsql;

namespace LORVAVEX.MINETRA.Satelites.InvertXMLCore.DataLayer
{
    /// <summary>
    /// Installs the InfoSAT database objects on PostgreSQL. Each call opens its own connection from
    /// the connection string named "InfoSAT" in the application's configuration, runs one script
    /// and closes the connection.
    /// </summary>
    public class CLS_ScriptsInfoSAT_DAL
    {
        public CLS_ScriptsInfoSAT_DAL()
        {
        }

        private void ExecuteScript(string Script)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["InfoSAT"].ConnectionString))
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand(Script, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// AccountSystemCode names the accounting system's schema that holds ESALDO. It is an
        /// identifier, so it is quoted as one rather than passed as a value.
        /// </summary>
        public void ExecuteScript_fnt_SaldoInicial_CveCtaContable_InfoSAT_ESALDO(string AccountSystemCode)
        {
            try
            {
                string schema = "\"" + AccountSystemCode.Replace("\"", "\"\"") + "\"";
                ExecuteScript(
                    "CREATE OR REPLACE FUNCTION fnt_SaldoInicial_CveCtaContable_InfoSAT_ESALDO(p_Ejercicio integer, p_Periodo integer) " +
                    "RETURNS TABLE (CveCtaContable varchar, SaldoInicial numeric) LANGUAGE sql STABLE AS $$ " +
                    "SELECT e.CveCtaContable::varchar, e.SaldoInicial::numeric FROM " + schema + ".ESALDO e " +
                    "WHERE e.Ejercicio = p_Ejercicio AND e.Periodo = p_Periodo $$;");
            }
            catch (Exception ex)
            {
                throw new Exception("ExecuteScript_fnt_SaldoInicial_CveCtaContable_InfoSAT_ESALDO: " + ex.Message);
            }
        }

        public void Execute_createIndex_Poliza_CveCtaContableNumReferencia()
        {
            try
            {
                ExecuteScript("CREATE INDEX IF NOT EXISTS IX_Poliza_CveCtaContable_NumReferencia ON Poliza (CveCtaContable, NumReferencia);");
            }
            catch (Exception ex)
            {
                throw new Exception("Execute_createIndex_Poliza_CveCtaContableNumReferencia: " + ex.Message);
            }
        }

        /// <summary>
        /// GeneraEdosCta(ejercicio, periodo) replaces the period's EdosCta rows with one row per
        /// Poliza movement of that month; Saldo is the account's opening balance plus the running
        /// sum of Cargo - Abono in date and reference order.
        /// </summary>
        public void CreateStoredProcedureGeneraEdosCta()
        {
            try
            {
                ExecuteScript(
                    "CREATE OR REPLACE PROCEDURE GeneraEdosCta(p_Ejercicio integer, p_Periodo integer) LANGUAGE plpgsql AS $$ " +
                    "BEGIN " +
                    "DELETE FROM EdosCta WHERE Ejercicio = p_Ejercicio AND Periodo = p_Periodo; " +
                    "INSERT INTO EdosCta (Ejercicio, Periodo, CveCtaContable, Fecha, NumReferencia, Concepto, Cargo, Abono, Saldo) " +
                    "SELECT p_Ejercicio, p_Periodo, p.CveCtaContable, p.Fecha, p.NumReferencia, p.Concepto, p.Cargo, p.Abono, " +
                    "COALESCE(s.SaldoInicial, 0) + SUM(p.Cargo - p.Abono) OVER (PARTITION BY p.CveCtaContable " +
                    "ORDER BY p.Fecha, p.NumReferencia ROWS UNBOUNDED PRECEDING) " +
                    "FROM Poliza p LEFT JOIN fnt_SaldoInicial_CveCtaContable_InfoSAT_ESALDO(p_Ejercicio, p_Periodo) s " +
                    "ON s.CveCtaContable = p.CveCtaContable " +
                    "WHERE EXTRACT(YEAR FROM p.Fecha) = p_Ejercicio AND EXTRACT(MONTH FROM p.Fecha) = p_Periodo; " +
                    "END $$;");
            }
            catch (Exception ex)
            {
                throw new Exception("CreateStoredProcedureGeneraEdosCta: " + ex.Message);
            }
        }
    }
}
