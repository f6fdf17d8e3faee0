/*
 * Runs the MsSqlServer implementation of Streaming through SqlClient against the in-process TDS
 * stub, which executes the SQL on SQLite. Each test creates its own table seeded with three rows,
 * then checks one method: query methods with top limits, the first row or null, adapter fill
 * inside a transaction, the identity returned by an insert, error mapping, and copying. All tests
 * share one stub and one in-memory database.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dot.StreamObject.Tests
{
    public class MsSqlServerTests
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, and Start returns the port it bound. Because the
        /// field is static, one stub serves every test in the class.
        /// </summary>
        private static readonly int Port = Stubs.SqlServer.Start(0);

        private static MsSqlServer Connect(string table)
        {
            MsSqlServer db = new MsSqlServer();
            db.Initialize("Provider=SQLOLEDB.1;Server=127.0.0.1," + Port + ";User ID=sa;Password=secret");
            db.Connection.Open();
            // Each test passes its own table name because all connections share the stub's
            // database, and a repeated CREATE TABLE would fail. The seeded rows get ids 1, 2 and
            // 3.
            new SqlCommand("CREATE TABLE " + table + " (id INTEGER PRIMARY KEY, name TEXT NOT NULL); INSERT INTO "
                + table + " (name) VALUES (N'a'), (N'b'), (N'c')", (SqlConnection)db.Connection).ExecuteNonQuery();
            return db;
        }

        [Fact]
        public void DialectParameterBinds()
        {
            MsSqlServer db = Connect("t1");
            Assert.Equal("MsSqlServer[]N", db.Vendor + db.QuotationMarksStart + db.QuotationMarksEnd + db.UnicodePrefix);
            Assert.Equal(SqlValueTypes.Boolean, db.SqlValueType(DbType.Boolean));
            Assert.Equal(SqlValueTypes.Char, db.SqlValueType(DbType.Int32));
            // The placeholder that GetStringParameter builds has to refer to the @name parameter
            // added on the next line, or the query would not bind.
            SqlCommand cmd = new SqlCommand("SELECT id FROM t1 WHERE name = " + db.GetStringParameter("name", 0));
            cmd.Parameters.AddWithValue("@name", "b");
            // The row for 'b' was inserted second, so its id is 2. The value comes back as a long
            // because the stub sends integer columns as 8-byte values.
            Assert.Equal(2L, db.GetDataRow(cmd)["id"]);
        }

        [Fact]
        public void InitializeFailsWithoutServer()
        {
            // Nothing is expected to listen on port 1, and the 2-second Connect Timeout keeps the
            // failure short.
            StreamException e = Assert.Throws<StreamException>(() => new MsSqlServer().Initialize("Server=127.0.0.1,1;Connect Timeout=2"));
            Assert.Equal(ExceptionTypes.DatabaseException, e.ExceptionType);
            Assert.StartsWith("连接数据库失败！参考：", e.Message);
        }

        [Fact]
        public void AsDataTableTakesTop()
        {
            MsSqlServer db = Connect("t3");
            // Three distinct names with top 2 give 2 rows, and top 0 is expected to mean no limit,
            // which gives all 3 rows.
            Assert.Equal(2, db.AsDataTable(new SqlCommand("SELECT DISTINCT name FROM t3"), 2).Rows.Count);
            Assert.Equal(3, db.AsDataTable(new SqlCommand("SELECT * FROM t3"), 0).Rows.Count);
        }

        [Fact]
        public void GetDataReaderTakesTop()
        {
            using IDataReader r = Connect("t4").GetDataReader(new SqlCommand("SELECT name FROM t4 ORDER BY id DESC"), 1);
            // Ordering by descending id puts 'c' first, and top 1 must leave no second row.
            Assert.True(r.Read() && r.GetString(0) == "c" && !r.Read());
        }

        [Fact]
        public void GetDataRowGivesFirstRowOrNull()
        {
            MsSqlServer db = Connect("t5");
            // SqlClient throws when a command runs without the pending transaction on its
            // connection, so these calls pass only if the Transaction property gets attached to
            // the command.
            db.Transaction = db.Connection.BeginTransaction();
            // The ids above 1 are 2 and 3, so the first row is 'b'. In the next line no id is
            // above 3, so null is expected.
            Assert.Equal("b", db.GetDataRow(new SqlCommand("SELECT name FROM t5 WHERE id > 1"))["name"]);
            Assert.Null(db.GetDataRow(new SqlCommand("SELECT name FROM t5 WHERE id > 3")));
            db.Transaction.Rollback();
        }

        [Fact]
        public void GetAdapterFillsDataSet()
        {
            MsSqlServer db = Connect("t6");
            db.Transaction = db.Connection.BeginTransaction();
            DataSet ds = new DataSet();
            db.GetAdapter(new SqlCommand("SELECT * FROM t6")).Fill(ds);
            Assert.Equal(3, ds.Tables[0].Rows.Count);
            db.Transaction.Rollback();
        }

        [Fact]
        public void InsertRecordGivesIdentity()
        {
            MsSqlServer db = Connect("t7");
            SqlCommand cmd = new SqlCommand("INSERT INTO t7 (name) VALUES (@name)");
            cmd.Parameters.AddWithValue("@name", "d");
            object identity;
            Assert.Equal(1, db.InsertRecord(cmd, out identity));
            // The seeded rows hold ids 1 to 3, so the new row is expected to get 4, as a long.
            Assert.Equal(4L, identity);
        }

        [Fact]
        public void ErrorHandlerMapsErrors()
        {
            MsSqlServer db = Connect("t8");
            // The stub turns on foreign keys in SQLite, so a c8 value with no matching t8 id is
            // rejected.
            new SqlCommand("CREATE TABLE c8 (t8 INTEGER REFERENCES t8 (id))", (SqlConnection)db.Connection).ExecuteNonQuery();
            string message;
            // Id 1 already exists, so the primary key failure maps through the stub's error 2627
            // to KeyDuplicate.
            Assert.Equal(ExceptionTypes.KeyDuplicate, Fail(db, "INSERT INTO t8 VALUES (1, 'x')", out message));
            Assert.Equal("数据重复！", message);
            Assert.Equal(ExceptionTypes.NotNull, Fail(db, "INSERT INTO t8 (name) VALUES (NULL)", out message));
            Assert.Equal(ExceptionTypes.ForeignKey, Fail(db, "INSERT INTO c8 VALUES (9)", out message));
            // @name has no value, so SqlClient sends it as default and the stub leaves it unbound.
            // SQLite then reports a missing value, which becomes error 8178, and that error is
            // expected to map to StrongType.
            Assert.Equal(ExceptionTypes.StrongType, Fail(db, "INSERT INTO t8 (name) VALUES (@name)", out message));
            // t0 does not exist, and the stub reports any unmapped SQLite error with the number
            // 50000.
            Assert.Equal(ExceptionTypes.DatabaseException, Fail(db, "INSERT INTO t0 VALUES (1)", out message));
            Assert.Contains("Native: 50000", message);
            Assert.Equal(ExceptionTypes.Unknown, db.ErrorHandler(new InvalidOperationException(), out message));
        }

        private static ExceptionTypes Fail(MsSqlServer db, string sql, out string message)
        {
            SqlCommand cmd = new SqlCommand(sql);
            // Every statement gets @name with a null Value, but only the statement that uses @name
            // is affected by the missing value.
            cmd.Parameters.Add("@name", SqlDbType.NVarChar);
            object identity;
            return db.ErrorHandler(Assert.ThrowsAny<SqlException>(() => db.InsertRecord(cmd, out identity)), out message);
        }

        [Fact]
        public void GetCopyHasOwnConnection()
        {
            MsSqlServer db = Connect("t9");
            db.DbName = "test";
            StringWriter trace = new StringWriter();
            // The listener captures everything written through Trace, ZZTrace.Sql included, so the
            // password in the connection string must not show up while the copy is made.
            Trace.Listeners.Add(new TextWriterTraceListener(trace));
            Streaming copy = db.GetCopy();
            Assert.DoesNotContain("secret", trace.ToString());
            Assert.Equal("test" + db.ConnectionString, copy.DbName + copy.ConnectionString);
            // The copy is expected to keep DbName and ConnectionString but to open a connection of
            // its own.
            Assert.NotSame(db.Connection, copy.Connection);
        }
    }
}
