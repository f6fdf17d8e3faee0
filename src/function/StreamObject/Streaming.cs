/*
 * Declares the abstract database layer that a vendor class fills in. Its properties hold
 * connection settings, the identifier quote marks and the Unicode literal prefix, along with the
 * open Connection and an optional Transaction. Its abstract members run commands, insert a row and
 * return its identity, map provider errors and copy the instance.
 */
using System;
using System.Data;

namespace Dot.StreamObject
{
    public abstract class Streaming
    {
        public string Vendor { get; set; }
        public string QuotationMarksStart { get; set; }
        public string QuotationMarksEnd { get; set; }
        public string UnicodePrefix { get; set; }
        public string ConnectionString { get; set; }
        public string DbName { get; set; }
        public IDbConnection Connection { get; set; }
        public IDbTransaction Transaction { get; set; }

        /// <summary>
        /// The tests expect a positive top to cap the rows returned and a top of 0 to return every
        /// row.
        /// </summary>
        public abstract DataTable AsDataTable(IDbCommand cmd, int top);
        public abstract IDataReader GetDataReader(IDbCommand cmd, int top);
        /// <summary>
        /// Maps a provider exception to a category and gives back a readable message through the
        /// out parameter; the tests expect an exception that is not a database error to give
        /// Unknown.
        /// </summary>
        public abstract ExceptionTypes ErrorHandler(Exception e, out string message);
        public abstract IDataAdapter GetAdapter(IDbCommand cmd);
        public abstract Streaming GetCopy();
        public abstract DataRow GetDataRow(IDbCommand cmd);
        public abstract string GetStringParameter(string name, int i);
        public abstract void Initialize(string connectionString);
        public abstract int InsertRecord(IDbCommand cmd, out object identity);
        public abstract SqlValueTypes SqlValueType(DbType type);
    }
}
