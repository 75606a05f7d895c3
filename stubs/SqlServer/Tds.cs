// The TDS side of the SQL Server stand-in: packets, the login, the tokens it answers with, and the data types.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServer
{
    public partial class Session
    {
        private readonly Stream _net;
        private readonly MemoryStream _out = new MemoryStream();
        private readonly BinaryWriter _writer;
        private int _packetSize = 4096;
        private string _failed;

        public Session(Stream net)
        {
            _net = net;
            _writer = new BinaryWriter(_out, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                byte[] header = new byte[8];
                while (true)
                {
                    MemoryStream message = new MemoryStream();
                    byte type = 0, status = 0;
                    do
                    {
                        if (!Fill(header))
                        {
                            return;
                        }
                        if (message.Length == 0)
                        {
                            type = header[0];
                            status = header[1];
                        }
                        byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                        Fill(data);
                        message.Write(data, 0, data.Length);
                    }
                    while ((header[1] & 0x01) == 0);

                    // Every session takes the same lock on Program.Db for the whole of each
                    // request, so requests from different connections are handled one at a time,
                    // unlike SQL Server, which serves sessions concurrently.
                    lock (Program.Db)
                    {
                        _failed = null;
                        Handle(type, status, message.ToArray());
                    }
                    Send(type == 0x12 || type == 0x10 ? 4096 : _packetSize);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                lock (Program.Db)
                {
                    Closed();
                }
                _net.Dispose();
            }
        }

        private bool Fill(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = _net.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        //Respuesta en paquetes tabulares (0x04) del tamano acordado
        private void Send(int size)
        {
            byte[] data = _out.ToArray();
            int offset = 0;
            byte id = 1;
            do
            {
                int length = Math.Min(size - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                _net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 }, 0, 8);
                _net.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
            _net.Flush();
            _out.SetLength(0);
        }

        private void PreLogin()
        {
            //VERSION, ENCRYPTION (no soportada), INSTOPT, MARS
            _writer.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2, 0, 0 });
        }

        private void Login(byte[] login)
        {
            // Only the requested packet size is read from the login record; the user name,
            // password and database are never checked, so every login succeeds, whereas SQL Server
            // authenticates the login and rejects a bad one.
            _packetSize = BitConverter.ToInt32(login, 8);
            EnvChange(1, "backend", "master");
            EnvChange(7, Column.Collation, new byte[0]);
            Token(0xAD, w =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0, 0, 4 });
                BVarChar(w, "Back end SQL stand-in");
                w.Write(new byte[] { 11, 0, 0, 0 });
            });
            EnvChange(4, _packetSize.ToString(), "4096");
            Done(0xFD, 0, 0, 0);
        }

        private static string Ucs2(BinaryReader reader, int chars)
        {
            return Encoding.Unicode.GetString(reader.ReadBytes(chars * 2));
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        //Token de longitud variable: tipo, longitud (USHORT) y contenido
        private void Token(byte type, Action<BinaryWriter> body)
        {
            MemoryStream content = new MemoryStream();
            body(new BinaryWriter(content));
            _writer.Write(type);
            _writer.Write((ushort)content.Length);
            _writer.Write(content.ToArray());
        }

        private void EnvChange(byte type, string newValue, string oldValue)
        {
            Token(0xE3, w => { w.Write(type); BVarChar(w, newValue); BVarChar(w, oldValue); });
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Token(0xE3, w => { w.Write(type); w.Write((byte)newValue.Length); w.Write(newValue); w.Write((byte)oldValue.Length); w.Write(oldValue); });
        }

        private void Done(byte token, ushort status, ushort command, long count)
        {
            _writer.Write(token);
            _writer.Write(status);
            _writer.Write(command);
            _writer.Write(count);
        }

        //Token ERROR con el mensaje del motor; lo escrito desde la marca se descarta
        private void Fail(long mark, byte token, Exception Ex)
        {
            _out.SetLength(mark);
            _failed = Ex.Message;
            Token(0xAA, w =>
            {
                // The error number is the SQLite error code, or 50000 for any other exception, and
                // state 1 and class 16 are fixed, where SQL Server sends each error's own number,
                // state and class.
                w.Write(Ex is Microsoft.Data.Sqlite.SqliteException sqlite ? sqlite.SqliteErrorCode : 50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)Ex.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(Ex.Message));
                BVarChar(w, "backend");
                BVarChar(w, "");
                w.Write(1);
            });
            Done(token, 0x02, 0, 0);
        }

        private void ColMetadata(List<Column> columns)
        {
            _writer.Write((byte)0x81);
            _writer.Write((ushort)columns.Count);
            foreach (Column column in columns)
            {
                _writer.Write(0);
                // Flags 0x05 announce every column as nullable whatever its declaration, where SQL
                // Server reports each column's real nullability.
                _writer.Write((ushort)0x05);
                column.WriteType(_writer);
                BVarChar(_writer, column.Name);
            }
        }

        //TABNAME y COLINFO del modo browse (SET NO_BROWSETABLE ON)
        private void BrowseInfo(List<Column> columns)
        {
            List<string> tables = columns.Where(c => c.Table != null).Select(c => c.Table).Distinct().ToList();
            Token(0xA4, w =>
            {
                foreach (string table in tables)
                {
                    w.Write((byte)1);
                    w.Write((ushort)table.Length);
                    w.Write(Encoding.Unicode.GetBytes(table));
                }
            });
            Token(0xA5, w =>
            {
                for (int i = 0; i < columns.Count; i++)
                {
                    Column column = columns[i];
                    bool renamed = column.Base != null && column.Base != column.Name;
                    w.Write((byte)(i + 1));
                    w.Write((byte)(tables.IndexOf(column.Table) + 1));
                    w.Write((byte)((column.Table == null ? 0x04 : 0) | (column.Key ? 0x08 : 0) | (renamed ? 0x20 : 0)));
                    if (renamed)
                    {
                        BVarChar(w, column.Base);
                    }
                }
            });
        }
    }

    public class Column
    {
        public const byte INTN = 0x26, BITN = 0x68, FLTN = 0x6D, DECIMALN = 0x6A, DATETIMN = 0x6F, NVARCHAR = 0xE7, VARBINARY = 0xA5, IMAGE = 0x22, NTEXT = 0x63;
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        public string Name, Table, Base;
        public byte Type, Scale;
        public bool Key, Max;

        //Tipo TDS para el tipo declarado en SQLite
        public static byte Map(string declared)
        {
            declared = declared.ToUpperInvariant();
            if (declared.Contains("INT")) { return INTN; }
            if (declared.Contains("BIT") || declared.Contains("BOOL")) { return BITN; }
            if (declared.Contains("DATE") || declared.Contains("TIME")) { return DATETIMN; }
            // Decimal, numeric and money declarations map to float here, so clients receive double
            // values rather than decimal or money values as SQL Server would send them.
            if (new[] { "REAL", "FLOA", "DOUB", "DEC", "NUM", "MONEY" }.Any(declared.Contains)) { return FLTN; }
            if (declared.Contains("BINARY") || declared.Contains("IMAGE") || declared.Contains("BLOB")) { return VARBINARY; }
            return NVARCHAR;
        }

        public void WriteType(BinaryWriter w)
        {
            w.Write(Type);
            if (Type == NVARCHAR || Type == VARBINARY)
            {
                w.Write((ushort)(Max ? 0xFFFF : 8000));
                if (Type == NVARCHAR)
                {
                    w.Write(Collation);
                }
            }
            else
            {
                // Every fixed-length type other than bit is declared 8 bytes wide, so integers
                // always go out as bigint and floats as double, while SQL Server declares each
                // column's own width, such as 4 for int.
                w.Write((byte)(Type == BITN ? 1 : 8));
            }
        }

        public void Write(BinaryWriter w, object value)
        {
            if (Type == NVARCHAR || Type == VARBINARY)
            {
                byte[] data = value is DBNull ? null : value as byte[] ?? (Type == NVARCHAR ? Encoding.Unicode : Encoding.UTF8).GetBytes(Convert.ToString(value));
                if (!Max)
                {
                    w.Write((ushort)(data?.Length ?? 0xFFFF));
                }
                else
                {
                    w.Write(data == null ? ulong.MaxValue : (ulong)data.Length);
                    if (data?.Length > 0)
                    {
                        w.Write(data.Length);
                    }
                    if (data != null)
                    {
                        w.Write(0);
                    }
                }
                w.Write(data ?? new byte[0]);
                return;
            }
            if (value is DBNull)
            {
                w.Write((byte)0);
                return;
            }
            w.Write((byte)(Type == BITN ? 1 : 8));
            if (Type == INTN) { w.Write(Convert.ToInt64(value)); }
            if (Type == BITN) { w.Write(Convert.ToBoolean(value)); }
            if (Type == FLTN) { w.Write(Convert.ToDouble(value)); }
            if (Type == DATETIMN)
            {
                DateTime date = value is string text ? DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture) : Convert.ToDateTime(value);
                w.Write((date.Date - Epoch).Days);
                w.Write((uint)Math.Round(date.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
            }
        }

        //TYPE_INFO que manda el cliente (parametros RPC y filas de SqlBulkCopy)
        public static Column Read(BinaryReader r)
        {
            Column column = new Column { Type = r.ReadByte() };
            switch (column.Type)
            {
                case NVARCHAR:
                    column.Max = r.ReadUInt16() == 0xFFFF;
                    r.ReadBytes(5);
                    break;
                case VARBINARY:
                    column.Max = r.ReadUInt16() == 0xFFFF;
                    break;
                case IMAGE:
                    r.ReadInt32();
                    break;
                case NTEXT:
                    r.ReadBytes(9);
                    break;
                case DECIMALN:
                    r.ReadBytes(2);
                    column.Scale = r.ReadByte();
                    break;
                default:
                    r.ReadByte();
                    break;
            }
            return column;
        }

        public object ReadValue(BinaryReader r)
        {
            byte[] data;
            if (Type == IMAGE || Type == NTEXT)
            {
                int length = r.ReadInt32();
                data = length < 0 ? null : r.ReadBytes(length);
            }
            else if (Max)
            {
                ulong total = r.ReadUInt64();
                MemoryStream chunks = new MemoryStream();
                for (int chunk = total == ulong.MaxValue ? 0 : r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
                {
                    chunks.Write(r.ReadBytes(chunk));
                }
                data = total == ulong.MaxValue ? null : chunks.ToArray();
            }
            else if (Type == NVARCHAR || Type == VARBINARY)
            {
                ushort length = r.ReadUInt16();
                data = length == 0xFFFF ? null : r.ReadBytes(length);
            }
            else
            {
                int length = r.ReadByte();
                data = length == 0 ? null : r.ReadBytes(length);
            }
            if (data == null)
            {
                return DBNull.Value;
            }
            switch (Type)
            {
                case NVARCHAR: case NTEXT: return Encoding.Unicode.GetString(data);
                case INTN: return data.Length == 1 ? data[0] : data.Length == 2 ? BitConverter.ToInt16(data) : data.Length == 4 ? BitConverter.ToInt32(data) : BitConverter.ToInt64(data);
                case BITN: return data[0] != 0;
                case FLTN: return data.Length == 4 ? BitConverter.ToSingle(data) : BitConverter.ToDouble(data);
                case DATETIMN:
                    return Epoch.AddDays(BitConverter.ToInt32(data, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(data, 4) * (double)TimeSpan.TicksPerSecond / 300));
                case DECIMALN:
                    int[] bits = new int[4];
                    Buffer.BlockCopy(data, 1, bits, 0, data.Length - 1);
                    return new SqlDecimal(38, Scale, data[0] == 1, bits).Value;
                default: return data;
            }
        }
    }
}
