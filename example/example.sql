-- The example's own table and stored script.
CREATE TABLE dbo.CONTACTO (
    C_CONTACTO VARCHAR(10) NOT NULL PRIMARY KEY,
    NOMBRE NVARCHAR(100) NULL,
    CIUDAD NVARCHAR(100) NULL
);

INSERT INTO dbo.W_SCRIPTS (C_SCRIPT, NOM_SCRIPT, CADENA_SCRIPT) VALUES ('EJ1', 'contactos_por_ciudad', 'select * from CONTACTO where CIUDAD = ''{ciudad}''');
