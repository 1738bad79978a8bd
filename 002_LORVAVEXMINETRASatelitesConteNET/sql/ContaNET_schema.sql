-- ContaNET tables read by CLS_ExternalAccountStatements_BAL: accounts, banks and the statement
-- file of each account and month.
CREATE TABLE IF NOT EXISTS Bancos (
    Banco       varchar(10)  PRIMARY KEY,
    NombreBanco varchar(100) NOT NULL
);

CREATE TABLE IF NOT EXISTS CuentasBancarias (
    NumeroCuenta varchar(30) PRIMARY KEY,
    Empresa      varchar(10) NOT NULL,
    Banco        varchar(10) NOT NULL REFERENCES Bancos (Banco)
);

CREATE TABLE IF NOT EXISTS EstadosCuenta (
    NumeroCuenta varchar(30)  NOT NULL,
    Empresa      varchar(10)  NOT NULL,
    Banco        varchar(10)  NOT NULL,
    Mes          integer      NOT NULL,
    Anio         integer      NOT NULL,
    RutaArchivo  varchar(500) NOT NULL,
    PRIMARY KEY (NumeroCuenta, Empresa, Banco, Mes, Anio)
);
