/*
 * Runs stored procedures and bulk saves against tables set up once per test class in static
 * constructors. ProcedureTests sends type 5 and type 6 requests that name a procedure, and checks
 * the rows returned, the rows affected and the message for an unknown name. BulkTests sends rows
 * to both MasiveSaveData overloads of DataSQL and reads them back.
 */
using System.Collections.Generic;
using data.sql.v1.Core;
using data.sql.v1.DB;
using Xunit;

namespace Backend.Tests
{
    public class ProcedureTests
    {
        static ProcedureTests()
        {
            Db.Run("CREATE TABLE SOCIO (C_SOCIO INT PRIMARY KEY, NOMBRE NVARCHAR(50), PUNTOS INT); insert into SOCIO values (1, 'Ana', 10), (2, 'Luis', 50)");
            Db.Run("CREATE PROCEDURE dbo.pa_socios_con_puntos @minimo INT AS select * from SOCIO where PUNTOS >= @minimo");
            Db.Run("CREATE PROCEDURE pa_sumar_puntos @socio INT, @puntos INT AS update SOCIO set PUNTOS = PUNTOS + @puntos where C_SOCIO = @socio");
        }

        [Fact]
        public void ProcedureReturnsRowsForItsDeclaredParameters()
        {
            // Only minimo matches a declared parameter. Neither usuario nor the prefix min is
            // bound: minimo = 20 leaves just Luis (50) and not Ana (10). The procedure was created
            // as dbo.pa_socios_con_puntos but is named here without the schema.
            List<DBResponse> responses = Db.Execute(out _, Db.Request(5, "pa_socios_con_puntos", "", "minimo", 20, "usuario", "no declarado", "min", 0));

            Assert.Empty(responses[0].Errors);
            Assert.Equal("Luis", Assert.Single(responses[0].result.rows)["NOMBRE"]);
        }

        [Fact]
        public void ProcedureRunsAsCommand()
        {
            List<DBResponse> responses = Db.Execute(out _, Db.Request(6, "pa_sumar_puntos", "", "socio", 1, "puntos", 5));

            // For a type 6 request, rowsCount is the affected-row count. Ana's points go from 10
            // to 10 + 5 = 15.
            Assert.Equal(1, responses[0].result.rowsCount);
            Assert.Equal(15L, Db.Rows("SOCIO", "C_SOCIO = 1")[0]["PUNTOS"]);
        }

        [Fact]
        public void UnknownProcedureGivesItsError()
        {
            List<DBResponse> responses = Db.Execute(out _, Db.Request(6, "pa_no_existe"));

            Assert.Contains("pa_no_existe", Assert.Single(responses[0].Errors));
        }
    }

    public class BulkTests
    {
        static BulkTests()
        {
            Db.Run("CREATE TABLE MASIVO (CODIGO VARCHAR(10) PRIMARY KEY, NOMBRE NVARCHAR(50), CANTIDAD INT)");
        }

        [Fact]
        public void BothOverloadsSaveEveryRowAndColumn()
        {
            DataSQL data = new DataSQL(new DataConfig.Server(""));
            var rows = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "CODIGO", "A" }, { "NOMBRE", "Arroz" }, { "CANTIDAD", 3 } },
                new Dictionary<string, object> { { "CODIGO", "B" }, { "NOMBRE", "Frejol" }, { "CANTIDAD", System.DBNull.Value } }
            };
            System.Data.DataTable table = new System.Data.DataTable();
            table.Columns.Add("CODIGO");
            table.Columns.Add("CANTIDAD", typeof(int));
            table.Rows.Add("C", 7);

            // The list overload gets CANTIDAD's type through the map. The DataTable overload gets
            // the schema-qualified table name and true.
            Assert.Equal("OK", data.MasiveSaveData("MASIVO", rows, new Dictionary<string, System.Type> { { "CANTIDAD", typeof(int) } }));
            Assert.Equal("OK", data.MasiveSaveData("dbo.MASIVO", table, true));

            List<Dictionary<string, object>> saved = Db.Rows("MASIVO", "1=1 order by CODIGO");
            // Values come back in column order CODIGO, NOMBRE, CANTIDAD. Row B sent DBNull for
            // CANTIDAD, and row C's DataTable had no NOMBRE column, so both read back as DBNull.
            Assert.Equal(new object[] { "A", "Arroz", 3L }, saved[0].Values);
            Assert.Equal(new object[] { "B", "Frejol", System.DBNull.Value }, saved[1].Values);
            Assert.Equal(new object[] { "C", System.DBNull.Value, 7L }, saved[2].Values);
        }

        [Fact]
        public void UnknownTableReturnsItsMessage()
        {
            DataSQL data = new DataSQL(new DataConfig.Server(""));

            string result = data.MasiveSaveData("NO_EXISTE", new List<Dictionary<string, object>> { new Dictionary<string, object> { { "A", "1" } } });

            // On failure the method returns the message instead of "OK", and that same string is
            // the only entry in Errors.
            Assert.Contains("NO_EXISTE", result);
            Assert.Equal(result, Assert.Single(data.Errors));
        }
    }
}
