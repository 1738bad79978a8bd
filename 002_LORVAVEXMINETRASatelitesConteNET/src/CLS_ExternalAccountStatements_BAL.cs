/*
 * Reads bank statement data from the ContaNET PostgreSQL database. GetInfoAccountNumber gives an
 * account's company and bank, which callers can pass with a month and year to GetFile to get the
 * stored path of that statement. GetMonthName turns a month number into its Spanish name. Every
 * query goes through ExecuteQuery, which opens a fresh connection per call, so no state is kept
 * between calls. Each public method wraps a failure in a new Exception whose message starts with
 * the method's name.
 */
using System;
using System.Configuration;
using System.Data;
using Npgsql;

namespace LORVAVEX.MINETRA.Satelites.ConteNET.ContaNetCore.BusinessLayer.EstadosDeCuenta
{
    /// <summary>
    /// Finds the bank statement files kept in the ContaNET database (connection string named
    /// "ContaNET" in the application's configuration).
    /// </summary>
    public class CLS_ExternalAccountStatements_BAL
    {
        /// <summary>Blank when the application's configuration has no ContaNET connection.</summary>
        public string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["ContaNET"]?.ConnectionString ?? ""; }
        }

        private DataTable ExecuteQuery(string Sql, params NpgsqlParameter[] Parameters)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(Sql, connection))
            {
                // The values travel as parameters bound to the @ placeholders, apart from the SQL
                // text, and the reader is loaded fully into the DataTable before the connection is
                // disposed.
                command.Parameters.AddRange(Parameters);
                DataTable dt = new DataTable();
                connection.Open();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                    dt.Load(reader);
                return dt;
            }
        }

        /// <summary>The account's company, bank and bank name: NumeroCuenta, Empresa, Banco, NombreBanco.</summary>
        public DataTable GetInfoAccountNumber(string numeroCuenta)
        {
            try
            {
                // The aliases are quoted because PostgreSQL folds unquoted names to lower case;
                // quoting keeps the mixed-case column names that callers read from the returned
                // table.
                return ExecuteQuery(
                    "SELECT c.NumeroCuenta AS \"NumeroCuenta\", c.Empresa AS \"Empresa\", c.Banco AS \"Banco\", b.NombreBanco AS \"NombreBanco\" " +
                    "FROM CuentasBancarias c JOIN Bancos b ON b.Banco = c.Banco WHERE c.NumeroCuenta = @NumeroCuenta",
                    new NpgsqlParameter("NumeroCuenta", numeroCuenta));
            }
            catch (Exception ex)
            {
                throw new Exception("GetInfoAccountNumber: " + ex.Message);
            }
        }

        /// <summary>The path of that month's statement file; "" when there is none.</summary>
        public string GetFile(string numeroCuenta, string empresa, string banco, string mes, int anio)
        {
            try
            {
                // mes arrives as text and must hold a whole number, such as "3"; text that is not
                // a number makes Convert.ToInt32 throw, which is reported as "GetFile: ...".
                DataTable dt = ExecuteQuery(
                    "SELECT RutaArchivo FROM EstadosCuenta WHERE NumeroCuenta = @NumeroCuenta AND Empresa = @Empresa " +
                    "AND Banco = @Banco AND Mes = @Mes AND Anio = @Anio",
                    new NpgsqlParameter("NumeroCuenta", numeroCuenta), new NpgsqlParameter("Empresa", empresa),
                    new NpgsqlParameter("Banco", banco), new NpgsqlParameter("Mes", Convert.ToInt32(mes)), new NpgsqlParameter("Anio", anio));
                // Only the first matching row counts, and its path is read by position, so the
                // letter case of the returned column name does not matter.
                return dt.Rows.Count > 0 ? Convert.ToString(dt.Rows[0][0]) : "";
            }
            catch (Exception ex)
            {
                throw new Exception("GetFile: " + ex.Message);
            }
        }

        /// <summary>1 gives "ENERO" and 12 gives "DICIEMBRE".</summary>
        public static string GetMonthName(int month)
        {
            try
            {
                string[] Months = new string[] { "ENERO", "FEBRERO", "MARZO", "ABRIL", "MAYO", "JUNIO",
                                                 "JULIO", "AGOSTO", "SEPTIEMBRE", "OCTUBRE", "NOVIEMBRE", "DICIEMBRE" };
                // Month 1 reads index 0; 0 or 13 falls outside the twelve names and throws, which
                // is reported as "GetMonthName: ...".
                return Months[month - 1];
            }
            catch (Exception ex)
            {
                throw new Exception("GetMonthName: " + ex.Message);
            }
        }
    }
}
