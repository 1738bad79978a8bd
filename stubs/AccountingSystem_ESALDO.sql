-- Stand-in for the accounting system's database: the real ESALDO table belongs to another
-- program. stub_CrearSistemaContable(name) creates a schema with that name holding an ESALDO
-- table (opening balance of each account per year and month), as the accounting system would.
CREATE OR REPLACE FUNCTION stub_CrearSistemaContable(p_Nombre text) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('CREATE SCHEMA IF NOT EXISTS %I', p_Nombre);
    EXECUTE format('CREATE TABLE IF NOT EXISTS %I.ESALDO (
        CveCtaContable varchar(30)  NOT NULL,
        Ejercicio      integer      NOT NULL,
        Periodo        integer      NOT NULL,
        SaldoInicial   numeric(18,2) NOT NULL,
        PRIMARY KEY (CveCtaContable, Ejercicio, Periodo))', p_Nombre);
END $$;
