-- Tables that the library reads: stored scripts, email formats and stored files.
CREATE TABLE dbo.W_SCRIPTS (
    C_SCRIPT VARCHAR(50) NOT NULL PRIMARY KEY,
    NOM_SCRIPT VARCHAR(200) NULL,
    CADENA_SCRIPT NVARCHAR(max) NOT NULL
);

CREATE TABLE dbo.W_FORMATOS (
    CODIGO VARCHAR(50) NOT NULL PRIMARY KEY,
    DESCRIPCION NVARCHAR(500) NULL,
    CONTENIDO NVARCHAR(max) NULL
);

CREATE TABLE dbo.W_ARCHIVO (
    C_ARCHIVO VARCHAR(100) NOT NULL PRIMARY KEY,
    NOMBRE_ARCHIVO NVARCHAR(500) NULL,
    PATH_LOCAL NVARCHAR(1000) NULL,
    ARCHIVO VARBINARY(max) NULL,
    URL_BLOB NVARCHAR(1000) NULL
);

-- Correlatives by type, and the stored script that gives the next one (DataActions.GetNumberCorrelative).
CREATE TABLE dbo.W_CORRELATIVO (
    TIPO VARCHAR(50) NOT NULL PRIMARY KEY,
    NUMERO INT NOT NULL
);

INSERT INTO dbo.W_SCRIPTS (C_SCRIPT, NOM_SCRIPT, CADENA_SCRIPT) VALUES ('gbl_obtener_numero_correlativo_por_tipo', 'gbl_obtener_numero_correlativo_por_tipo',
    'update W_CORRELATIVO set NUMERO = NUMERO + 1 where TIPO = ''{tipo}''; select NUMERO from W_CORRELATIVO where TIPO = ''{tipo}''');
