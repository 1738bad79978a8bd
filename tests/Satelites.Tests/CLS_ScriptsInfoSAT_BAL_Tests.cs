/*
 * Integration tests against the PostgreSQL database named by the "InfoSAT" connection string,
 * which check what each script installed by CLS_ScriptsInfoSAT_BAL produces. Each test seeds data
 * through the Sql helper, runs the BAL methods that create the database objects, then reads the
 * result back with one scalar query. The saldo function must exist before GeneraEdosCta is run.
 */
using System;
using System.Configuration;
using LORVAVEX.MINETRA.Satelites.InvertXMLCore.BusinessLayer;
using Npgsql;
using Xunit;

namespace LORVAVEX.MINETRA.Satelites.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, so these tests never race on the shared
    /// tables or the index.
    /// </summary>
    [Collection("InfoSAT")]
    public class CLS_ScriptsInfoSAT_BAL_Tests
    {
        private readonly CLS_ScriptsInfoSAT_BAL bal = new CLS_ScriptsInfoSAT_BAL();

        /// <summary>
        /// Opens a fresh connection for each call and returns only the first column of the first
        /// row; a non-null value is bound as the positional parameter $1.
        /// </summary>
        private static object Sql(string sql, string value = null)
        {
            using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["InfoSAT"].ConnectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    if (value != null) command.Parameters.Add(new NpgsqlParameter { Value = value });
                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// The name is pasted into the SQL as a schema name, so it must be a plain identifier. The
        /// third row is period 2, which the queries for period 3 must leave out.
        /// </summary>
        private static void AccountingSystem(string name)
        {
            Sql("SELECT stub_CrearSistemaContable($1)", name);
            Sql("TRUNCATE " + name + ".ESALDO; " +
                "INSERT INTO " + name + ".ESALDO VALUES ('1020', 2024, 3, 1000.00), ('1030', 2024, 3, -50.00), ('1020', 2024, 2, 7.00);");
        }

        [Fact]
        public void FunctionReadsTheAccountingSystemBalances()
        {
            AccountingSystem("ctb_i1");
            bal.ExecuteScript_fnt_SaldoInicial_CveCtaContable_InfoSAT_ESALDO("ctb_i1");
            // Only period 3 rows appear: the 7.00 row of period 2 is filtered out, and string_agg
            // joins the rest in account order.
            Assert.Equal("1020=1000.00;1030=-50.00", Sql(
                "SELECT string_agg(CveCtaContable || '=' || SaldoInicial, ';' ORDER BY CveCtaContable) " +
                "FROM fnt_SaldoInicial_CveCtaContable_InfoSAT_ESALDO(2024, 3)"));
        }

        [Fact]
        public void UnknownAccountingSystemReachesTheCallerWithThePrefix()
        {
            var ex = Assert.Throws<Exception>(() => bal.ExecuteScript_fnt_SaldoInicial_CveCtaContable_InfoSAT_ESALDO("no_existe"));
            // The whole failure must reach the caller as one Exception whose message carries this
            // prefix and the system name.
            Assert.StartsWith("CLS_ScriptsInfoSAT_BAL.ExecuteScript_fnt_SaldoInicial_CveCtaContable_ESALDO: ", ex.Message);
            Assert.Contains("no_existe", ex.Message);
        }

        [Fact]
        public void IndexExistsAndASecondCallDoesNotFail()
        {
            // Dropping first makes the first call really create the index, and the second call
            // then meets an existing one.
            Sql("DROP INDEX IF EXISTS IX_Poliza_CveCtaContable_NumReferencia");
            bal.Execute_createIndex_Poliza_CveCtaContableNumReferencia();
            bal.Execute_createIndex_Poliza_CveCtaContableNumReferencia();
            // PostgreSQL folds unquoted names to lower case, so the stored definition is compared
            // in lower case.
            Assert.Equal("CREATE INDEX ix_poliza_cvectacontable_numreferencia ON public.poliza USING btree (cvectacontable, numreferencia)",
                Sql("SELECT indexdef FROM pg_indexes WHERE indexname = 'ix_poliza_cvectacontable_numreferencia'"));
        }

        [Fact]
        public void GeneraEdosCtaWritesRunningBalances()
        {
            AccountingSystem("ctb_i3");
            bal.ExecuteScript_fnt_SaldoInicial_CveCtaContable_InfoSAT_ESALDO("ctb_i3");
            bal.ExecuteScript_GeneraEdosCta();
            // Rows go in out of date order, and April's row D lies outside the period. Calling the
            // procedure twice checks that the second call leaves no duplicate rows.
            Sql("TRUNCATE Poliza; INSERT INTO Poliza (CveCtaContable, Fecha, NumReferencia, Concepto, Cargo, Abono) VALUES " +
                "('1020', '2024-03-05', 'B', 'Pago', 0, 200), ('1020', '2024-03-01', 'A', 'Deposito', 500, 0), " +
                "('1030', '2024-03-02', 'C', 'Cargo', 20, 0), ('1020', '2024-04-01', 'D', 'Otro mes', 1, 0); " +
                "CALL GeneraEdosCta(2024, 3); CALL GeneraEdosCta(2024, 3);");
            // Running balance is the opening balance plus Cargo minus Abono in date order: 1020
            // gives 1000+500=1500 at A, then 1500−200=1300 at B; 1030 gives −50+20=−30 at C.
            Assert.Equal("1020 A 1500.00;1020 B 1300.00;1030 C -30.00", Sql(
                "SELECT string_agg(CveCtaContable || ' ' || NumReferencia || ' ' || Saldo, ';' ORDER BY CveCtaContable, Fecha) " +
                "FROM EdosCta WHERE Ejercicio = 2024 AND Periodo = 3"));
        }
    }
}
