-- InfoSAT tables read and written by the scripts of CLS_ScriptsInfoSAT_DAL.
CREATE TABLE IF NOT EXISTS Poliza (
    Id            serial PRIMARY KEY,
    CveCtaContable varchar(30)   NOT NULL,
    Fecha         date           NOT NULL,
    NumReferencia varchar(30)    NOT NULL,
    Concepto      varchar(200),
    Cargo         numeric(18,2)  NOT NULL DEFAULT 0,
    Abono         numeric(18,2)  NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS EdosCta (
    Ejercicio     integer        NOT NULL,
    Periodo       integer        NOT NULL,
    CveCtaContable varchar(30)   NOT NULL,
    Fecha         date           NOT NULL,
    NumReferencia varchar(30)    NOT NULL,
    Concepto      varchar(200),
    Cargo         numeric(18,2)  NOT NULL,
    Abono         numeric(18,2)  NOT NULL,
    Saldo         numeric(18,2)  NOT NULL
);
