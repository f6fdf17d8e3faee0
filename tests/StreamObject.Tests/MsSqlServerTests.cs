using System;
using System.Data;
using Dot.StreamObject;
using Xunit;

namespace Dot.StreamObject.Tests
{
    public class MsSqlServerTests
    {
        [Fact]
        public void DialectOfSqlServer()
        {
            MsSqlServer db = new MsSqlServer();
            Assert.Equal("MsSqlServer", db.Vendor);
            Assert.Equal("[", db.QuotationMarksStart);
            Assert.Equal("]", db.QuotationMarksEnd);
            Assert.Equal("N", db.UnicodePrefix);
            Assert.Equal("@name", db.GetStringParameter("name", 3));
            Assert.Equal(SqlValueTypes.Boolean, db.SqlValueType(DbType.Boolean));
            Assert.Equal(SqlValueTypes.Char, db.SqlValueType(DbType.Int32));
        }

        [Fact]
        public void InitializeFailsWhereNoServerListens()
        {
            MsSqlServer db = new MsSqlServer();
            StreamException e = Assert.Throws<StreamException>(() => db.Initialize("Provider=SQLOLEDB.1;Server=127.0.0.1,1;Database=x;User ID=sa;Password=x;Connect Timeout=2"));
            Assert.Equal(ExceptionTypes.DatabaseException, e.ExceptionType);
            Assert.StartsWith("连接数据库失败！参考：", e.Message);
            Assert.DoesNotContain("Provider", db.ConnectionString);
        }

        [Fact]
        public void CopyHasOwnConnection()
        {
            MsSqlServer db = new MsSqlServer();
            db.DbName = "test";
            db.ConnectionString = "Server=127.0.0.1,1;Database=test";
            Streaming copy = db.GetCopy();
            Assert.IsType<MsSqlServer>(copy);
            Assert.Equal("test", copy.DbName);
            Assert.Equal(db.ConnectionString, copy.ConnectionString);
            Assert.NotNull(copy.Connection);
            Assert.NotSame(db.Connection, copy.Connection);
        }

        [Fact]
        public void OtherExceptionIsUnknown()
        {
            string message;
            Assert.Equal(ExceptionTypes.Unknown, new MsSqlServer().ErrorHandler(new InvalidOperationException(), out message));
            Assert.Equal("", message);
        }
    }
}
