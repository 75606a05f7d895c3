// Stand-in for SQL Server, for the library's tests and example: it listens on 127.0.0.1, speaks the part of
// TDS 7.4 that System.Data.SqlClient sends for the library's calls, and hands the SQL to SQLite (in memory).
// Usage: dotnet run -- <port> [<T-SQL file to load> ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public static class Program
    {
        /// <summary>
        /// One SQLite connection serves every session, so all clients share one database and one
        /// transaction state, unlike SQL Server, where each connection has its own.
        /// </summary>
        public static SqliteConnection Db;

        public static void Main(string[] args)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Db = new SqliteConnection("Data Source=:memory:");
            Db.Open();
            // INFORMATION_SCHEMA here is two plain tables filled only by CREATE PROCEDURE, not SQL
            // Server's catalog views, so no other catalog data is in them.
            new Session(null).Execute("ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA;"
                + "CREATE TABLE INFORMATION_SCHEMA.ROUTINES (ROUTINE_NAME, ROUTINE_DEFINITION);"
                + "CREATE TABLE INFORMATION_SCHEMA.PARAMETERS (SPECIFIC_CATALOG, SPECIFIC_SCHEMA, SPECIFIC_NAME, ORDINAL_POSITION, PARAMETER_MODE,"
                + " IS_RESULT, AS_LOCATOR, PARAMETER_NAME, DATA_TYPE, USER_DEFINED_TYPE_NAME, CHARACTER_MAXIMUM_LENGTH, CHARACTER_OCTET_LENGTH,"
                + " COLLATION_CATALOG, COLLATION_SCHEMA, COLLATION_NAME, CHARACTER_SET_CATALOG, CHARACTER_SET_SCHEMA, CHARACTER_SET_NAME,"
                + " NUMERIC_PRECISION, NUMERIC_PRECISION_RADIX, NUMERIC_SCALE, DATETIME_PRECISION, INTERVAL_TYPE, INTERVAL_PRECISION)");
            foreach (string file in args.Skip(1))
            {
                new Session(null).Execute(File.ReadAllText(file));
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client.GetStream()).Run()) { IsBackground = true }.Start();
            }
        }
    }

    public partial class Session
    {
        private static long _lastTransaction;

        private bool _fmtOnly, _browse;
        private string _bulkTable;
        private long _transaction;

        //Ejecuta un lote T-SQL al cargar el esquema; un error detiene el programa
        public void Execute(string sql)
        {
            Batch(sql, null, false);
            if (_failed != null)
            {
                throw new Exception(_failed);
            }
        }

        private void Handle(byte type, byte status, byte[] data)
        {
            if ((status & 0x18) != 0)
            {
                _fmtOnly = _browse = false;
            }
            BinaryReader reader = new BinaryReader(new MemoryStream(data));
            switch (type)
            {
                case 0x12: PreLogin(); break;
                case 0x10: Login(data); break;
                case 0x01:
                    reader.BaseStream.Position = BitConverter.ToInt32(data, 0);
                    Batch(Ucs2(reader, (data.Length - (int)reader.BaseStream.Position) / 2), null, false);
                    break;
                case 0x03: Rpc(reader); break;
                case 0x0E: TransactionRequest(reader); break;
                case 0x07: BulkLoad(reader); break;
                case 0x06: Done(0xFD, 0x20, 0, 0); break;
            }
        }

        private void Closed()
        {
            if (_transaction != 0)
            {
                EndTransaction("ROLLBACK", 10);
            }
        }

        #region T-SQL
        //Lo que el T-SQL de la libreria escribe distinto de SQLite
        private string ToSqlite(string sql)
        {
            sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.|\bWITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
            // @@trancount becomes a literal 0 or 1, so it never counts nested transactions the way
            // SQL Server does.
            return Regex.Replace(sql, @"@@trancount", _transaction == 0 ? "0" : "1", RegexOptions.IgnoreCase);
        }

        //select top N ... => select ... LIMIT N
        private static string Top(string sql)
        {
            Match top = Regex.Match(sql, @"^((?:\s|--[^\n]*\n|/\*.*?\*/)*select\s+)top\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return top.Success ? top.Groups[1].Value + sql.Substring(top.Length) + "\nLIMIT " + top.Groups[2].Value : sql;
        }

        //primera palabra, o el primer signo si la sentencia empieza con uno; vacio si solo hay comentarios
        private static string FirstWord(string sql)
        {
            return Regex.Match(sql, @"^(?:\s|--[^\n]*(?:\n|$)|/\*.*?\*/)*(\w+|\S)?", RegexOptions.Singleline).Groups[1].Value.ToUpperInvariant();
        }

        //Separa las sentencias por ';' fuera de textos, nombres y comentarios
        private static List<string> Split(string sql)
        {
            List<string> statements = new List<string>();
            int start = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                string end = c == '\'' ? "'" : c == '[' ? "]" : c == '"' ? "\"" : c == '-' && At(sql, i, "--") ? "\n" : c == '/' && At(sql, i, "/*") ? "*/" : null;
                if (end != null)
                {
                    int close = sql.IndexOf(end, i + 1 + (end == "*/" ? 1 : 0), StringComparison.Ordinal);
                    i = close < 0 ? sql.Length : close + end.Length - 1;
                }
                else if (c == ';')
                {
                    statements.Add(sql.Substring(start, i - start));
                    start = i + 1;
                }
            }
            statements.Add(sql.Substring(start));
            return statements;
        }

        private static bool At(string text, int index, string value)
        {
            return string.CompareOrdinal(text, index, value, 0, value.Length) == 0;
        }
        #endregion

        #region Requests
        private void Batch(string sql, List<KeyValuePair<string, object>> parameters, bool rpc)
        {
            long mark = _out.Length;
            try
            {
                sql = ToSqlite(sql);
                Match procedure = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+([^\s(]+)(.*?)\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (procedure.Success)
                {
                    CreateProcedure(procedure.Groups[1].Value.Trim('[', ']'), procedure.Groups[2].Value, procedure.Groups[3].Value);
                    sql = "";
                }
                sql = Regex.Replace(sql, @"\bSET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\b", ";$0;", RegexOptions.IgnoreCase);
                foreach (string statement in Split(sql))
                {
                    mark = _out.Length;
                    string word = FirstWord(statement);
                    Match bulk = Regex.Match(statement, @"^\s*insert\s+bulk\s+([^\s(]+)", RegexOptions.IgnoreCase);
                    Match collations = Regex.Match(statement, @"^\s*exec\s+\S*sp_tablecollations_100\s+N?'(.*)'", RegexOptions.IgnoreCase);
                    // Only FMTONLY and NO_BROWSETABLE are acted on; any other SET statement,
                    // NOCOUNT included, is dropped without effect, whereas SQL Server applies it.
                    if (word == "SET")
                    {
                        bool on = Regex.IsMatch(statement, @"\bON\s*$", RegexOptions.IgnoreCase);
                        if (Regex.IsMatch(statement, "FMTONLY", RegexOptions.IgnoreCase)) { _fmtOnly = on; }
                        if (Regex.IsMatch(statement, "NO_BROWSETABLE", RegexOptions.IgnoreCase)) { _browse = on; }
                    }
                    else if (bulk.Success)
                    {
                        _bulkTable = bulk.Groups[1].Value;
                    }
                    else if (collations.Success)
                    {
                        Statement("select cid + 1 as colid, name, null as tds_collation_100, case when type like '%char%' or type like '%text%' or type = ''"
                            + " then 'SQL_Latin1_General_CP1_CI_AS' end as collation_name from pragma_table_info('"
                            + Regex.Replace(collations.Groups[1].Value, @"^.*\.|\[|\]", "").Replace("'", "''") + "')", null, rpc);
                    }
                    else if (word.Length != 0 && (!_fmtOnly || word == "SELECT" || word == "WITH"))
                    {
                        Statement(Top(statement), parameters, rpc);
                    }
                }
                Done(rpc ? (byte)0xFE : (byte)0xFD, 0, 0, 0);
            }
            catch (Exception Ex)
            {
                Fail(mark, rpc ? (byte)0xFE : (byte)0xFD, Ex);
            }
        }

        private void Statement(string sql, List<KeyValuePair<string, object>> parameters, bool rpc)
        {
            using (SqliteCommand command = Program.Db.CreateCommand())
            {
                command.CommandText = sql;
                foreach (KeyValuePair<string, object> parameter in parameters ?? new List<KeyValuePair<string, object>>())
                {
                    // Decimal arguments are turned into double, so they lose the exactness SQL
                    // Server would keep.
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value is decimal number ? (double)number : parameter.Value ?? DBNull.Value);
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        Done(rpc ? (byte)0xFF : (byte)0xFD, 0x11, 0, Math.Max(reader.RecordsAffected, 0));
                    }
                    else
                    {
                        Result(reader, rpc);
                    }
                }
            }
        }

        private void Result(SqliteDataReader reader, bool rpc)
        {
            List<Column> columns = new List<Column>();
            List<object[]> rows = new List<object[]>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                columns.Add(new Column { Name = reader.GetName(i) });
            }
            while (!_fmtOnly && reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = reader.GetValue(i);
                    if (columns[i].Type == 0 && !(row[i] is DBNull))
                    {
                        columns[i].Type = Column.Map(reader.GetDataTypeName(i));
                    }
                    columns[i].Max |= (row[i] as string)?.Length > 4000 || (row[i] as byte[])?.Length > 8000;
                }
                rows.Add(row);
            }
            for (int i = 0; i < columns.Count; i++)
            {
                if (columns[i].Type == 0)
                {
                    try { columns[i].Type = Column.Map(reader.GetDataTypeName(i)); }
                    catch (InvalidOperationException) { columns[i].Type = Column.NVARCHAR; }
                }
            }
            if (_browse)
            {
                KeyInfo(reader, columns);
            }

            ColMetadata(columns);
            if (_browse)
            {
                BrowseInfo(columns);
            }
            foreach (object[] row in rows)
            {
                _writer.Write((byte)0xD1);
                for (int i = 0; i < columns.Count; i++)
                {
                    columns[i].Write(_writer, row[i]);
                }
            }
            Done(rpc ? (byte)0xFF : (byte)0xFD, 0x11, 0xC1, rows.Count);
        }

        //Tabla base y llaves de cada columna (SqlCommandBuilder)
        private void KeyInfo(SqliteDataReader reader, List<Column> columns)
        {
            System.Data.DataTable schema = reader.GetSchemaTable();
            for (int i = 0; i < schema.Rows.Count; i++)
            {
                columns[i].Table = schema.Rows[i]["BaseTableName"] as string;
                columns[i].Base = schema.Rows[i]["BaseColumnName"] as string;
                columns[i].Key = schema.Rows[i]["IsKey"] is true;
            }
        }

        private void Rpc(BinaryReader reader)
        {
            reader.BaseStream.Position = reader.ReadInt32();
            ushort length = reader.ReadUInt16();
            // Of the numbered procedure IDs only 10, sp_executesql, is known here; any other ID
            // gives an empty name and then a not-found error, while SQL Server serves those
            // procedures too.
            string procedure = length == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "") : Ucs2(reader, length);
            reader.ReadUInt16();
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = Ucs2(reader, reader.ReadByte());
                reader.ReadByte();
                parameters.Add(new KeyValuePair<string, object>(name, Column.Read(reader).ReadValue(reader)));
            }
            if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                // The parameter declaration string is skipped, so argument types are never checked
                // against it as SQL Server would check them.
                Batch((string)parameters[0].Value, parameters.Skip(2).ToList(), true);
                return;
            }
            procedure = Regex.Replace(procedure, @"^.*\.|\[|\]", "");
            using (SqliteCommand command = Program.Db.CreateCommand())
            {
                command.CommandText = "select ROUTINE_DEFINITION from INFORMATION_SCHEMA.ROUTINES where ROUTINE_NAME = @name collate nocase";
                command.Parameters.AddWithValue("@name", procedure);
                string body = command.ExecuteScalar() as string;
                if (body == null)
                {
                    Fail(0, 0xFE, new Exception("Could not find stored procedure '" + procedure + "'."));
                    return;
                }
                command.CommandText = "select count(*) from INFORMATION_SCHEMA.PARAMETERS where SPECIFIC_NAME = @name collate nocase";
                // Only too many arguments are caught; a missing argument, or a name the procedure
                // doesn't declare, is not reported, unlike in SQL Server.
                if (parameters.Count > Convert.ToInt32(command.ExecuteScalar()))
                {
                    Fail(0, 0xFE, new Exception("Procedure or function '" + procedure + "' has too many arguments specified."));
                    return;
                }
                Batch(body, parameters, true);
            }
        }

        //CREATE PROCEDURE nombre @a tipo, ... AS cuerpo: se guarda en INFORMATION_SCHEMA
        private void CreateProcedure(string name, string parameters, string body)
        {
            Statement("insert into INFORMATION_SCHEMA.ROUTINES values (@name, @body)",
                new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("@name", name), new KeyValuePair<string, object>("@body", body) }, false);
            int position = 0;
            // Each parameter is recorded as IN with only the type word that follows its name, so
            // sizes, defaults and OUTPUT are lost.
            foreach (Match parameter in Regex.Matches(parameters, @"(@\w+)\s+(\w+)"))
            {
                Statement("insert into INFORMATION_SCHEMA.PARAMETERS (SPECIFIC_CATALOG, SPECIFIC_SCHEMA, SPECIFIC_NAME, ORDINAL_POSITION, PARAMETER_MODE, IS_RESULT, AS_LOCATOR, PARAMETER_NAME, DATA_TYPE)"
                    + " values ('backend', 'dbo', @name, @position, 'IN', 'NO', 'NO', @parameter, @type)", new List<KeyValuePair<string, object>>
                    {
                        new KeyValuePair<string, object>("@name", name), new KeyValuePair<string, object>("@position", ++position),
                        new KeyValuePair<string, object>("@parameter", parameter.Groups[1].Value), new KeyValuePair<string, object>("@type", parameter.Groups[2].Value.ToLowerInvariant())
                    }, false);
            }
            _out.SetLength(0);
        }

        private void TransactionRequest(BinaryReader reader)
        {
            reader.BaseStream.Position = reader.ReadInt32();
            ushort request = reader.ReadUInt16();
            try
            {
                if (request == 5)
                {
                    Statement("BEGIN", null, false);
                    _out.SetLength(0);
                    _transaction = Interlocked.Increment(ref _lastTransaction);
                    EnvChange(8, BitConverter.GetBytes(_transaction), new byte[0]);
                }
                else if (request == 7 || request == 8)
                {
                    EndTransaction(request == 7 ? "COMMIT" : "ROLLBACK", request == 7 ? (byte)9 : (byte)10);
                }
                Done(0xFD, 0, 0, 0);
            }
            catch (SqliteException Ex)
            {
                Fail(0, 0xFD, Ex);
            }
        }

        private void EndTransaction(string sql, byte change)
        {
            long transaction = _transaction;
            _transaction = 0;
            Statement(sql, null, false);
            _out.SetLength(0);
            EnvChange(change, new byte[0], BitConverter.GetBytes(transaction));
        }

        //Filas de SqlBulkCopy: COLMETADATA y ROW del cliente, despues de 'insert bulk tabla'
        private void BulkLoad(BinaryReader reader)
        {
            List<Column> columns = new List<Column>();
            int count = 0;
            try
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    byte token = reader.ReadByte();
                    if (token == 0x81)
                    {
                        int total = reader.ReadUInt16();
                        for (int i = 0; i < total; i++)
                        {
                            reader.ReadBytes(6);
                            Column column = Column.Read(reader);
                            column.Name = Ucs2(reader, reader.ReadByte());
                            columns.Add(column);
                        }
                    }
                    else if (token == 0xD1)
                    {
                        List<KeyValuePair<string, object>> values = columns.Select((c, i) => new KeyValuePair<string, object>("@c" + i, c.ReadValue(reader))).ToList();
                        Statement("insert into " + ToSqlite(_bulkTable) + " (" + string.Join(",", columns.Select(c => "[" + c.Name + "]")) + ") values ("
                            + string.Join(",", values.Select(v => v.Key)) + ")", values, false);
                        count++;
                    }
                    else
                    {
                        break;
                    }
                }
                _out.SetLength(0);
                Done(0xFD, 0x10, 0, count);
            }
            catch (Exception Ex)
            {
                Fail(0, 0xFD, Ex);
            }
        }
        #endregion
    }
}
