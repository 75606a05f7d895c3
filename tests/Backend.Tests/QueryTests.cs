/*
 * Runs queries stored as text in W_SCRIPTS, reads tables by condition, and covers a delete and a
 * batch that fails part-way. The static constructor fills CIUDAD with three PE cities and one EC
 * city. It also stores two scripts whose {pais} and {nuevo} placeholders are filled from request
 * items of the same name. Tests read responses by position, one per request in the order sent.
 */
using System.Collections.Generic;
using data.sql.v1.DB;
using Xunit;

namespace Backend.Tests
{
    public class QueryTests
    {
        static QueryTests()
        {
            Db.Run("CREATE TABLE CIUDAD (C_CIUDAD INT PRIMARY KEY, NOMBRE NVARCHAR(50), PAIS NVARCHAR(50));"
                + "insert into CIUDAD values (1, 'Lima', 'PE'), (2, 'Cusco', 'PE'), (3, 'Arequipa', 'PE'), (4, 'Quito', 'EC');"
                + "insert into W_SCRIPTS values ('Q1', 'ciudades_por_pais', 'select * from CIUDAD where PAIS = ''{pais}''');"
                + "insert into W_SCRIPTS values ('Q2', 'renombrar_pais', 'update CIUDAD set PAIS = ''{nuevo}'' where PAIS = ''{pais}''')");
        }

        [Fact]
        public void StoredScriptReturnsItsRowsByNameOrCode()
        {
            // A type 0 request finds the script by its name (ciudades_por_pais) or by its code
            // (Q1). With pais = PE it gives Lima, Cusco and Arequipa.
            List<DBResponse> byName = Db.Execute(out _, Db.Request(0, "", "", "script", "ciudades_por_pais", "pais", "PE"));
            List<DBResponse> byCode = Db.Execute(out _, Db.Request(0, "", "", "script", "Q1", "pais", "EC"));
            // An extra item holding comment text, plus a session user name with a line break, must
            // not change the result: there are still no errors and three rows.
            DBRequest noted = Db.Request(0, "", "", "script", "Q1", "pais", "PE", "nota", "/* revisar */");
            noted.UserNameSession = "ana\nventas";
            List<DBResponse> withNote = Db.Execute(out _, noted);

            Assert.Empty(byName[0].Errors);
            Assert.Equal(3, byName[0].result.rowsCount);
            Assert.Equal("Quito", byCode[0].result.rows[0]["NOMBRE"]);
            Assert.Empty(withNote[0].Errors);
            Assert.Equal(3, withNote[0].result.rowsCount);
        }

        [Fact]
        public void StoredScriptPagesSortsAndFilters()
        {
            // pagenum is zero-based, so page 0 of size 2 sorted by NOMBRE descending gives Lima
            // and Cusco. rowsCount stays the full count of 3. In the filtered request, pagenum -1
            // is read as the first page.
            DBRequest paged = Db.Request(0, "", "", "script", "Q1", "pais", "PE", "pagesize", "2", "pagenum", "0", "sortdatafield", "NOMBRE", "sortorder", "desc");
            DBRequest filtered = Db.Request(0, "", "", "script", "Q1", "pais", "PE", "pagesize", "10", "pagenum", "-1");
            // The filter keeps NOMBRE values containing usc, so only Cusco remains and rowsCount
            // gives the filtered count of 1.
            filtered.add_filter("NOMBRE", "usc");

            List<DBResponse> responses = Db.Execute(out _, paged, filtered);

            Assert.Equal(3, responses[0].result.rowsCount);
            Assert.Equal(new object[] { "Lima", "Cusco" }, responses[0].result.rows.ConvertAll(r => r["NOMBRE"]));
            Assert.Single(responses[1].result.rows);
            Assert.Equal(1, responses[1].result.rowsCount);
            Assert.Equal("Cusco", responses[1].result.rows[0]["NOMBRE"]);
        }

        [Fact]
        public void UnknownScriptGivesItsMessage()
        {
            List<DBResponse> responses = Db.Execute(out _, Db.Request(0, "", "", "script", "no_existe"));

            Assert.Equal("No existe el query en la base de datos.", Assert.Single(responses[0].Errors));
        }

        [Fact]
        public void StoredScriptRunsAsCommand()
        {
            List<DBResponse> responses = Db.Execute(out _, Db.Request(4, "", "", "script", "renombrar_pais", "pais", "EC", "nuevo", "ECU"));

            Assert.Equal(1, responses[0].result.rowsCount);
            Assert.Single(Db.Rows("CIUDAD", "PAIS = 'ECU'"));
        }

        [Fact]
        public void TableReadByConditionAndItsMessages()
        {
            // Request 0 filters by a literal condition. Request 3 binds @nombre from the item
            // nombre, which gives Cusco's key 2. Request 1 lacks a condition and request 2 has an
            // empty table name, and each gets its own message.
            List<DBResponse> responses = Db.Execute(out _,
                Db.Request(8, "", "", "table", "CIUDAD", "condition", "C_CIUDAD = 3"),
                Db.Request(8, "", "", "table", "CIUDAD"),
                Db.Request(8, "", "", "table", "", "condition", "1=1"),
                Db.Request(8, "", "", "table", "CIUDAD", "condition", "NOMBRE = @nombre", "nombre", "Cusco"));

            Assert.Equal("Arequipa", Assert.Single(responses[0].result.rows)["NOMBRE"]);
            Assert.Equal(2L, Assert.Single(responses[3].result.rows)["C_CIUDAD"]);
            Assert.Equal("Falta definir la variable [table] o [condition].", Assert.Single(responses[1].Errors));
            Assert.Equal("Las variables [table] o [condition] deben tener un valor.", Assert.Single(responses[2].Errors));
        }

        [Fact]
        public void DeleteIsQueuedAndCommitted()
        {
            Db.Run("CREATE TABLE BORRAR (ID INT PRIMARY KEY); insert into BORRAR values (1), (2)");

            // Type 3 deletes by the condition, and the dbo. prefix is accepted on the table name.
            List<DBResponse> responses = Db.Execute(out List<string> errors, Db.Request(3, "dbo.BORRAR", "ID = 1"));

            Assert.Empty(errors);
            Assert.Equal(1, Assert.Single(responses).result.rowsCount);
            Assert.Equal(2L, Assert.Single(Db.Rows("BORRAR"))["ID"]);
        }

        [Fact]
        public void FailingRequestOfABatchLeavesNothingWritten()
        {
            Db.Run("CREATE TABLE LOTE (ID INT PRIMARY KEY, NOMBRE NVARCHAR(20)); insert into LOTE values (1, 'uno'), (2, 'dos')");

            // The third request names a column that does not exist. Its error voids the first two
            // writes, so LOTE keeps its original two rows even though request 0 reports no error
            // of its own.
            List<DBResponse> responses = Db.Execute(out _,
                Db.Request(3, "LOTE", "ID = 1"),
                Db.Request(1, "LOTE", "", "ID", 3, "NOMBRE", "tres"),
                Db.Request(3, "LOTE", "NO_EXISTE = 1"));

            Assert.Empty(responses[0].Errors);
            Assert.Contains("NO_EXISTE", Assert.Single(responses[2].Errors));
            Assert.Equal(2, Db.Rows("LOTE").Count);
        }
    }
}
