// Stand-in for SQL Server, which can't be had on these machines: a small TDS 7.4 server on
// 127.0.0.1 that speaks as much of the protocol as System.Data.SqlClient needs (no encryption,
// any login). Its tables live in memory, created from the CREATE TABLE statements of a schema
// file. It runs only the statements that the program sends: select * from T,
// INSERT INTO T (cols) VALUES (@p, ...) and update T set c=@p WHERE c = @p; anything else
// answers with an ERROR token.
// By hand: mono SqlServer.exe <port> <schema file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public class TdsServer
    {
        private class Table
        {
            public readonly List<string> Columns = new List<string>();
            public readonly List<bool> IsInt = new List<bool>();
            public readonly List<object[]> Rows = new List<object[]>();
        }

        // Latin1_General_CI_AS.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const byte DONE = 0xFD, DONEPROC = 0xFE;
        private const ushort DONE_ERROR = 0x02, DONE_COUNT = 0x10;

        private readonly Dictionary<string, Table> tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{args[0]}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Creates the schema's tables and serves each connection on a background thread.
        /// </summary>
        public static TdsServer Start(int port, string schemaFile)
        {
            TdsServer server = new TdsServer();
            foreach (Match m in Regex.Matches(File.ReadAllText(schemaFile), @"create\s+table\s+(\w+)\s*\((.*?)\)\s*;", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                Table table = new Table();
                foreach (string column in m.Groups[2].Value.Split(','))
                {
                    string[] parts = column.Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    table.Columns.Add(parts[0]);
                    table.IsInt.Add(parts[1].Equals("int", StringComparison.OrdinalIgnoreCase));
                }
                server.tables[m.Groups[1].Value] = table;
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => server.Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return server;
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                        switch (type)
                        {
                            case 0x12: // PRELOGIN: VERSION 15.0.2000, ENCRYPTION not supported
                                WriteMessage(stream, new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
                                break;
                            case 0x10: // LOGIN7: any login is accepted
                                // Any user name and password are accepted and no database is
                                // checked, unlike SQL Server, which rejects a failed login with an
                                // error.
                                WriteMessage(stream, LoginReply());
                                break;
                            case 0x01: // SQLBatch: ALL_HEADERS, then the text
                                reader.ReadBytes(reader.ReadInt32() - 4);
                                WriteMessage(stream, Run(() => Encoding.Unicode.GetString(reader.ReadBytes(message.Length)), null, DONE));
                                break;
                            case 0x03: // RPC: sp_executesql with NVARCHAR parameters
                                Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                WriteMessage(stream, Run(() => ReadRpc(reader, parameters), parameters, DONEPROC));
                                break;
                            default:
                                // Any other packet type, such as the transaction manager request
                                // that SqlClient sends for a transaction, closes the connection
                                // without a reply, where SQL Server would answer it.
                                return;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] LoginReply()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            Token(w, 0xE3, b => { b.Write((byte)1); BVarChar(b, "master"); BVarChar(b, ""); });
            Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
            Token(w, 0xAD, b =>
            {
                b.Write((byte)1);
                b.Write(new byte[] { 0x74, 0, 0, 4 });
                BVarChar(b, "SqlServer stand-in");
                b.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            Done(w, DONE, 0, 0);
            return ms.ToArray();
        }

        /// <summary>
        /// Reads an RPC call of sp_executesql: its statement, then its parameters by name.
        /// </summary>
        private static string ReadRpc(BinaryReader reader, Dictionary<string, string> parameters)
        {
            reader.ReadBytes(reader.ReadInt32() - 4);
            if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
            {
                throw new NotSupportedException("Only sp_executesql is supported.");
            }
            reader.ReadUInt16();
            List<string> values = new List<string>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = new string(reader.ReadChars(reader.ReadByte()));
                reader.ReadByte();
                if (reader.ReadByte() != 0xE7 || reader.ReadUInt16() == 0xFFFF)
                {
                    throw new NotSupportedException($"Parameter {name}: only NVARCHAR up to 4000 characters is supported.");
                }
                reader.ReadBytes(5);
                ushort length = reader.ReadUInt16();
                string value = length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
                parameters[name] = value;
                values.Add(value);
            }
            // @stmt and @params come first; only the statement is needed.
            return values[0];
        }

        /// <summary>
        /// Runs one statement and returns the reply: its rows and DONE (or DONEPROC) with the
        /// count, or an ERROR token for what it cannot run.
        /// </summary>
        private byte[] Run(Func<string> read, Dictionary<string, string> parameters, byte done)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            try
            {
                string sql = read();
                RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
                Match m;
                lock (tables)
                {
                    if ((m = Regex.Match(sql, @"^\s*select\s+\*\s+from\s+(\w+)\s*;?\s*$", options)).Success)
                    {
                        Table table = Find(m.Groups[1].Value);
                        w.Write((byte)0x81);
                        w.Write((ushort)table.Columns.Count);
                        for (int i = 0; i < table.Columns.Count; i++)
                        {
                            // Only int columns keep their type: every other declared type is
                            // described as NVARCHAR(4000) and its values are sent as text, and
                            // every column is marked nullable whatever the schema says, unlike SQL
                            // Server, which reports each column as declared.
                            w.Write(0u);
                            w.Write((ushort)1); // nullable
                            if (table.IsInt[i])
                            {
                                w.Write(new byte[] { 0x26, 4 });
                            }
                            else
                            {
                                w.Write((byte)0xE7);
                                w.Write((ushort)8000);
                                w.Write(Collation);
                            }
                            BVarChar(w, table.Columns[i]);
                        }
                        foreach (object[] row in table.Rows)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < row.Length; i++)
                            {
                                if (table.IsInt[i])
                                {
                                    w.Write((byte)(row[i] == null ? 0 : 4));
                                    if (row[i] != null) w.Write((int)row[i]);
                                }
                                else
                                {
                                    byte[] text = row[i] == null ? null : Encoding.Unicode.GetBytes((string)row[i]);
                                    w.Write((ushort)(text == null ? 0xFFFF : text.Length));
                                    if (text != null) w.Write(text);
                                }
                            }
                        }
                        Done(w, done, DONE_COUNT, table.Rows.Count);
                    }
                    else if ((m = Regex.Match(sql, @"^\s*insert\s+into\s+(\w+)\s*\(([^)]*)\)\s*values\s*\(([^)]*)\)\s*;?\s*$", options)).Success)
                    {
                        Table table = Find(m.Groups[1].Value);
                        string[] columns = m.Groups[2].Value.Split(',');
                        string[] values = m.Groups[3].Value.Split(',');
                        // Columns not named in the INSERT stay null, and NOT NULL, defaults, keys
                        // and identity in the schema have no effect, since only each column's name
                        // and whether it is int were read, unlike SQL Server, which applies them.
                        object[] row = new object[table.Columns.Count];
                        for (int i = 0; i < columns.Length; i++)
                        {
                            int column = Column(table, columns[i].Trim());
                            row[column] = Value(table, column, parameters[values[i].Trim()]);
                        }
                        table.Rows.Add(row);
                        Done(w, done, DONE_COUNT, 1);
                    }
                    else if ((m = Regex.Match(sql, @"^\s*update\s+(\w+)\s+set\s+(\w+)\s*=\s*(@\w+)\s+where\s+(\w+)\s*=\s*(@\w+)\s*;?\s*$", options)).Success)
                    {
                        Table table = Find(m.Groups[1].Value);
                        int set = Column(table, m.Groups[2].Value);
                        int where = Column(table, m.Groups[4].Value);
                        object key = Value(table, where, parameters[m.Groups[5].Value]);
                        int count = 0;
                        foreach (object[] row in table.Rows)
                        {
                            // Equals compares strings by ordinal, so a text key matches
                            // case-sensitively, unlike SQL Server under the case-insensitive
                            // collation this server announces.
                            if (Equals(row[where], key))
                            {
                                row[set] = Value(table, set, parameters[m.Groups[3].Value]);
                                count++;
                            }
                        }
                        Done(w, done, DONE_COUNT, count);
                    }
                    else
                    {
                        throw new NotSupportedException("The stand-in cannot run: " + sql);
                    }
                }
            }
            catch (Exception e)
            {
                ms.SetLength(0);
                Token(w, 0xAA, b =>
                {
                    // Every error goes out as number 50000, state 1, severity 16, unlike SQL
                    // Server, where each error carries its own number; SqlClient raises it as a
                    // SqlException with this message.
                    b.Write(50000);
                    b.Write((byte)1);
                    b.Write((byte)16);
                    b.Write((ushort)e.Message.Length);
                    b.Write(Encoding.Unicode.GetBytes(e.Message));
                    BVarChar(b, "SqlServer stand-in");
                    BVarChar(b, "");
                    b.Write(1);
                });
                Done(w, done, DONE_ERROR, 0);
            }
            return ms.ToArray();
        }

        private Table Find(string name)
        {
            Table table;
            if (!tables.TryGetValue(name, out table))
            {
                throw new InvalidOperationException($"Invalid object name '{name}'.");
            }
            return table;
        }

        private static int Column(Table table, string name)
        {
            int index = table.Columns.FindIndex(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                throw new InvalidOperationException($"Invalid column name '{name}'.");
            }
            return index;
        }

        private static object Value(Table table, int column, string value)
        {
            return value == null || !table.IsInt[column] ? (object)value : int.Parse(value);
        }

        private static void Done(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        // A token with a 2-byte length before its body.
        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream ms = new MemoryStream();
            body(new BinaryWriter(ms));
            w.Write(token);
            w.Write((ushort)ms.Length);
            w.Write(ms.ToArray());
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        // A message arrives in packets: an 8-byte header (type, status, big-endian length, ...),
        // the last one with status bit 1 (end of message). Null at the end of the stream.
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFull(stream, header))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFull(stream, body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        private static bool ReadFull(Stream stream, byte[] buffer)
        {
            for (int offset = 0, read; offset < buffer.Length; offset += read)
            {
                if ((read = stream.Read(buffer, offset, buffer.Length - offset)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        // Replies go out as type 4 (tabular result) in packets of at most 4096 bytes.
        private static void WriteMessage(Stream stream, byte[] message)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(4096 - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(message, offset, length);
                offset += length;
            } while (offset < message.Length);
        }
    }
}
