// SQL Server 的替身(stand-in):SqlClient 用到的 TDS,语句在内存 SQLite 上执行.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Stubs
{
    public static class SqlServer
    {
        /// <summary>
        /// SQL Server keeps its data on disk. This stub keeps it only in a shared in-memory SQLite
        /// database that lives while this connection stays open, so every client connection sees
        /// the same tables until the process ends.
        /// </summary>
        private static SqliteConnection keeper;

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }

        public static int Start(int port)
        {
            keeper = Open();
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Stream s = listener.AcceptTcpClient().GetStream();
                    new Thread(() => Serve(s)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static SqliteConnection Open()
        {
            SqliteConnection db = new SqliteConnection("Data Source=standin;Mode=Memory;Cache=Shared");
            db.Open();
            new SqliteCommand("PRAGMA foreign_keys = ON", db).ExecuteNonQuery();
            return db;
        }

        private static void Serve(Stream s)
        {
            using SqliteConnection db = Open();
            byte[] h = new byte[8];
            try
            {
                while (true)
                {
                    MemoryStream request = new MemoryStream(), reply = new MemoryStream();
                    do
                    {
                        s.ReadExactly(h);
                        byte[] part = new byte[(h[2] << 8 | h[3]) - 8];
                        s.ReadExactly(part);
                        request.Write(part);
                    } while ((h[1] & 1) == 0);
                    BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                    // A real server answers PRELOGIN with version and encryption options, but this
                    // stub sends only the terminator byte.
                    if (h[0] == 0x12) w.Write((byte)0xFF);
                    else if (h[0] == 0x0E)
                    {
                        // 事务:5 开始、7 提交、8 回滚
                        int t = request.ToArray()[BitConverter.ToInt32(request.ToArray())];
                        new SqliteCommand(t == 5 ? "BEGIN" : t == 7 ? "COMMIT" : "ROLLBACK", db).ExecuteNonQuery();
                        w.Write(new byte[] { 0xE3, 11, 0, (byte)(t == 5 ? 8 : t + 2), 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 });
                        Done(w, 0, 0);
                    }
                    else if (h[0] != 0x10) lock (keeper) Execute(db.CreateCommand(), w, request.ToArray(), h[0] == 3);
                    else
                    {
                        // collation、LOGINACK、DONE
                        w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0, 0xAD, 24, 0, 1, 0x74, 0, 0, 4, 7 });
                        // The stub accepts any login without checking user or password, unlike SQL
                        // Server, which rejects wrong credentials.
                        w.Write("standin".ToCharArray());
                        w.Write(new byte[] { 1, 0, 0, 0 });
                        Done(w, 0, 0);
                    }
                    byte[] d = reply.ToArray();
                    for (int p = 0, id = 1, n; p < d.Length; p += n)
                    {
                        n = Math.Min(4088, d.Length - p);
                        s.Write(new byte[] { 4, (byte)(p + n == d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 });
                        s.Write(d, p, n);
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        private static void Execute(SqliteCommand cmd, BinaryWriter w, byte[] b, bool rpc)
        {
            int p = BitConverter.ToInt32(b, 0);
            string sql = Encoding.Unicode.GetString(b, p, b.Length - p);
            try
            {
                for (int k = 0, len = 6; rpc && (p += len) < b.Length; k++)
                {
                    string name = Encoding.Unicode.GetString(b, p + 1, 2 * b[p]);
                    p += 2 * b[p] + 1;
                    bool unbound = (b[p++] & 2) != 0;
                    object value = DBNull.Value;
                    if (b[p] == 0xE7)
                    {
                        len = BitConverter.ToUInt16(b, p + 8);
                        p += 10;
                        if (len < 0xFFFF) value = Encoding.Unicode.GetString(b, p, len);
                        else len = 0;
                    }
                    else if (b[p] == 0x26)
                    {
                        len = b[p + 2];
                        p += 3;
                        if (len > 0) value = len == 8 ? BitConverter.ToInt64(b, p) : BitConverter.ToInt32(b, p);
                    }
                    else throw new NotSupportedException();
                    if (k == 0) sql = (string)value;
                    else if (k > 1 && !unbound) cmd.Parameters.AddWithValue(name, value);
                }
                // SQL Server runs TOP itself. Here SQLite runs the statement, and only a statement
                // that starts with SELECT [DISTINCT] TOP n is rewritten to LIMIT n, so TOP
                // anywhere else fails.
                sql = Regex.Replace(sql, @"^SELECT( DISTINCT)? TOP (\d+) (?!DISTINCT)(.*)$", "SELECT$1 $3 LIMIT $2", RegexOptions.Singleline);
                // @@IDENTITY becomes last_insert_rowid() and the N prefix of string literals is
                // removed, so that SQLite can run SQL Server syntax.
                cmd.CommandText = Regex.Replace(sql.Replace("@@IDENTITY", "last_insert_rowid()"), @"\bN'", "'");
                using SqliteDataReader r = cmd.ExecuteReader();
                do
                {
                    if (r.FieldCount == 0) continue;
                    bool[] integer = new bool[r.FieldCount];
                    w.Write((byte)0x81);
                    w.Write((short)r.FieldCount);
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        // Every column is reported as an 8-byte integer or as nvarchar, whatever
                        // its declared type, unlike SQL Server, which reports the real column
                        // type.
                        integer[i] = r.GetFieldType(i) == typeof(long);
                        w.Write(integer[i] ? new byte[] { 0, 0, 0, 0, 1, 0, 0x26, 8 } : new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                        w.Write((byte)r.GetName(i).Length);
                        w.Write(r.GetName(i).ToCharArray());
                    }
                    long count = 0;
                    for (; r.Read(); count++)
                    {
                        w.Write((byte)0xD1);
                        for (int i = 0; i < integer.Length; i++)
                        {
                            byte[] data = r.IsDBNull(i) ? null
                                : integer[i] ? BitConverter.GetBytes(r.GetInt64(i)) : Encoding.Unicode.GetBytes(r.GetString(i));
                            if (integer[i]) w.Write((byte)(data == null ? 0 : 8));
                            else w.Write((short)(data == null ? -1 : data.Length));
                            if (data != null) w.Write(data);
                        }
                    }
                    Done(w, 0x11, count);
                } while (r.NextResult());
                Done(w, r.RecordsAffected < 0 ? 0 : 0x10, r.RecordsAffected);
            }
            catch (Exception e)
            {
                // Only the NOT NULL, foreign key, primary key and unique failures of SQLite, and
                // unbound parameters, get SQL Server error numbers. Every other error is reported
                // as 50000 with the message from SQLite.
                int n = e.Message.StartsWith("Must add values") ? 8178 : !(e is SqliteException se) ? 50000
                    : se.SqliteExtendedErrorCode switch { 1299 => 515, 787 => 547, 1555 or 2067 => 2627, _ => 50000 };
                Error(w, n, e.Message);
                if (n < 8178) Error(w, 3621, "The statement has been terminated.");
                Done(w, 2, 0);
            }
        }

        private static void Error(BinaryWriter w, int number, string message)
        {
            w.Write((byte)0xAA);
            w.Write((short)(14 + 2 * message.Length));
            w.Write(number);
            w.Write(new byte[] { 1, (byte)(number == 3621 ? 0 : 16) });
            w.Write((short)message.Length);
            w.Write(message.ToCharArray());
            w.Write(new byte[6]);
        }

        private static void Done(BinaryWriter w, int status, long count)
        {
            w.Write((byte)0xFD);
            w.Write((short)status);
            w.Write((short)0);
            w.Write(count);
        }
    }
}
