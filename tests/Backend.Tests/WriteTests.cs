/*
 * Exercises insert, update and delete requests, and values computed from actions attached to
 * items. The static constructor creates PEDIDO and DETALLE, seeds the PEDIDO correlative at 41,
 * and stores a script that derives a series from the client name. Computed builds an item whose
 * value is left empty for the named action to fill. Requests within one Execute call see each
 * other's results, and ComputedValuesOfABatch relies on this for ids and parent links.
 */
using System.Collections.Generic;
using data.sql.v1.DB;
using Xunit;

namespace Backend.Tests
{
    public class WriteTests
    {
        static WriteTests()
        {
            Db.Run("CREATE TABLE PEDIDO (C_PEDIDO VARCHAR(10) PRIMARY KEY, SERIE VARCHAR(5), CLIENTE NVARCHAR(50), NUMERO VARCHAR(10));"
                + "CREATE TABLE DETALLE (C_DETALLE INT PRIMARY KEY, C_PEDIDO VARCHAR(10), PRODUCTO NVARCHAR(50));"
                + "insert into W_CORRELATIVO values ('PEDIDO', 41);"
                + "insert into W_SCRIPTS values ('Q_SERIE', 'serie_por_cliente', 'select ''S'' || length(''{CLIENTE}'') as SERIE')");
        }

        /// <summary>
        /// The args are name/value pairs: each even index holds an argument name and the next
        /// element holds its value.
        /// </summary>
        private static DBRequest.ItemDBRequest Computed(string name, string action, params object[] args)
        {
            DBRequest.ItemDBRequest item = new DBRequest.ItemDBRequest { name = name, value = "" };
            item.action = new DBRequest.ItemDBAction { name = action };
            for (int i = 0; i < args.Length; i += 2)
            {
                item.action.args.Add(new DBRequest.ItemDBRequest { name = (string)args[i], value = args[i + 1] });
            }
            return item;
        }

        [Fact]
        public void InsertStoresAFileItemAsBytes()
        {
            DBRequest insert = Db.Request(1, "dbo.W_ARCHIVO", "", "C_ARCHIVO", "INS-1", "NOMBRE_ARCHIVO", "a.bin");
            insert.add_item("ARCHIVO", new byte[] { 0, 1, 2, 255 }, "file");

            List<DBResponse> responses = Db.Execute(out List<string> errors, insert);

            Assert.Empty(errors);
            Assert.Equal(1, Assert.Single(responses).result.rowsCount);
            // The bytes, including 0 and 255, read back unchanged from the ARCHIVO column.
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, Assert.Single(Db.Rows("W_ARCHIVO", "C_ARCHIVO = 'INS-1'"))["ARCHIVO"]);
        }

        [Fact]
        public void UpdateByConditionAndItsMessage()
        {
            Db.Run("insert into PEDIDO values ('U1', 'A', 'Ana', '1'), ('U2', 'A', 'Luis', '2')");

            List<DBResponse> responses = Db.Execute(out _, Db.Request(2, "PEDIDO", "C_PEDIDO = 'U1'", "C_PEDIDO", "U1", "CLIENTE", "Ana Maria"));
            // Without a condition the update is refused with this message, so no row gets CLIENTE
            // Nadie and U2 keeps Luis.
            List<DBResponse> noCondition = Db.Execute(out _, Db.Request(2, "PEDIDO", "", "CLIENTE", "Nadie"));

            Assert.Equal(1, Assert.Single(responses).result.rowsCount);
            Assert.Equal("La peticion no tiene tabla o items para procesar.", Assert.Single(noCondition[0].Errors));
            Assert.Equal("Ana Maria", Db.Rows("PEDIDO", "C_PEDIDO = 'U1'")[0]["CLIENTE"]);
            Assert.Equal("Luis", Db.Rows("PEDIDO", "C_PEDIDO = 'U2'")[0]["CLIENTE"]);
        }

        [Fact]
        public void TableAndColumnNamesAreQuoted()
        {
            Db.Run("CREATE TABLE [DETALLE TAREA] (C_TAREA INT PRIMARY KEY, [ORDER] INT)");

            // With no arguments, GetNextId gives 2 after the row with C_TAREA 1 inserted earlier
            // in the same batch. The final delete of C_TAREA = 2 leaving exactly one row proves
            // this. The space in the table name and the reserved word ORDER both have to be quoted
            // for these statements to run.
            DBRequest second = Db.Request(1, "DETALLE TAREA", "", "ORDER", 20);
            second.add_item(Computed("C_TAREA", "GetNextId"));

            List<DBResponse> responses = Db.Execute(out List<string> errors,
                Db.Request(1, "DETALLE TAREA", "", "C_TAREA", 1, "ORDER", 10),
                second,
                Db.Request(2, "DETALLE TAREA", "C_TAREA = 1", "C_TAREA", 1, "ORDER", 30),
                Db.Request(3, "DETALLE TAREA", "C_TAREA = 2"));

            Assert.Empty(errors);
            Assert.All(responses, response => Assert.Empty(response.Errors));
            Assert.Equal(30L, Assert.Single(Db.Rows("DETALLE TAREA"))["ORDER"]);
        }

        [Fact]
        public void ComputedValuesOfABatch()
        {
            DBRequest first = Db.Request(1, "PEDIDO", "", "SERIE", "S4", "CLIENTE", "Rosa");
            // With max_length 4, the next id is padded and counted within the SERIE value: the
            // first order gets 0001, and the second, also in S4, gets 0002. NUMERO takes the
            // PEDIDO correlative 41 plus one, which is 42.
            first.add_item(Computed("C_PEDIDO", "GetNextId", "max_length", "4", "columns", "SERIE"));
            first.add_item(Computed("NUMERO", "GetNumberCorrelative", "tipo", "PEDIDO"));
            DBRequest second = Db.Request(1, "PEDIDO", "", "CLIENTE", "Juan");
            // SERIE comes from serie_por_cliente with {CLIENTE} = Juan, so 'S' || length('Juan')
            // gives S4 and both orders share series S4.
            second.add_item(Computed("SERIE", "GetQueryId", "script", "serie_por_cliente", "column", "SERIE", "refers", "CLIENTE"));
            second.add_item(Computed("C_PEDIDO", "GetNextId", "max_length", "4", "columns", "SERIE"));
            DBRequest detail = Db.Request(1, "DETALLE", "", "C_DETALLE", 1, "PRODUCTO", "Pan");
            // GetParentId takes C_PEDIDO from the request carrying first's token, so the detail
            // row gets 0001.
            detail.add_item(Computed("C_PEDIDO", "GetParentId", "token", first.token, "column", "C_PEDIDO"));

            Db.Execute(out List<string> errors, first, second, detail);

            Assert.Empty(errors);
            Assert.Equal("42", Db.Rows("PEDIDO", "CLIENTE = 'Rosa'")[0]["NUMERO"]);
            Assert.Equal(new object[] { "0001", "0002" }, Db.Rows("PEDIDO", "SERIE = 'S4'").ConvertAll(r => r["C_PEDIDO"]));
            Assert.Equal("0001", Db.Rows("DETALLE")[0]["C_PEDIDO"]);
        }

        [Fact]
        public void ComputedValuesGiveTheirMessages()
        {
            DBRequest missingColumn = Db.Request(1, "PEDIDO", "", "CLIENTE", "X");
            missingColumn.add_item(Computed("C_PEDIDO", "GetNextId", "columns", "SERIE"));
            DBRequest missingToken = Db.Request(1, "DETALLE", "", "C_DETALLE", 9);
            missingToken.add_item(Computed("C_PEDIDO", "GetParentId", "column", "C_PEDIDO"));
            DBRequest missingParentColumn = Db.Request(1, "DETALLE", "", "C_DETALLE", 9);
            missingParentColumn.add_item(Computed("C_PEDIDO", "GetParentId", "token", "t"));

            List<DBResponse> columnResponse = Db.Execute(out _, missingColumn);
            List<DBResponse> tokenResponse = Db.Execute(out _, missingToken);
            List<DBResponse> parentResponse = Db.Execute(out _, missingParentColumn);

            // Each missing argument yields its own message. GetNextId needs its columns present
            // among the request items, and GetParentId needs both token and column. None of these
            // requests inserts a row.
            Assert.Equal("La columna de referencia [SERIE] no existe en la petición.", Assert.Single(columnResponse[0].Errors));
            Assert.Equal("No se ha indicado el parametro [token].", Assert.Single(tokenResponse[0].Errors));
            Assert.Equal("No se ha indicado el parametro [column].", Assert.Single(parentResponse[0].Errors));
            Assert.Empty(Db.Rows("DETALLE", "C_DETALLE = 9"));
        }
    }
}
