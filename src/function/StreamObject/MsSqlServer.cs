/*
 * Adapts the shared Streaming base to SQL Server through SqlClient, supplying bracket quoting, the
 * N prefix for Unicode literals and "@" parameter names. Each query method first binds the command
 * to the instance's shared Connection and Transaction, then reads data through SqlDataAdapter or
 * runs it directly. The connection is not opened here: Initialize opens it only to test the
 * connection string and then closes it again. ErrorHandler turns a SqlException into an
 * ExceptionTypes value plus a message.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Dot.StreamObject
{
    public class MsSqlServer : Streaming
    {
        private const string ZFILE_NAME = "MsSqlServer";
        private const string GET_IDENTITY = "SELECT @@IDENTITY ";

        public MsSqlServer()
        {
            base.Vendor = ZFILE_NAME;
            base.QuotationMarksStart = "[";
            base.QuotationMarksEnd = "]";
            base.UnicodePrefix = "N";
        }

        /// <summary>
        /// Used only by GetCopy; the connection string is traced with its password cleared, and a
        /// new SqlConnection is created for each instance.
        /// </summary>
        private MsSqlServer(string name, string connectionString)
        {
            ZZTrace.Sql(ZFILE_NAME, name + " ...new MsSqlServer *******************" + new SqlConnectionStringBuilder(connectionString) { Password = "" });
            base.Vendor = ZFILE_NAME;
            base.QuotationMarksStart = "[";
            base.QuotationMarksEnd = "]";
            base.UnicodePrefix = "N";
            base.ConnectionString = connectionString;
            base.Connection = new SqlConnection(connectionString);
            base.DbName = name;
        }

        #region 成员方法

        public override DataTable AsDataTable(IDbCommand cmd, int top)
        {
            cmd.Connection = base.Connection;
            cmd.Transaction = base.Transaction;
            string sql = cmd.CommandText;
            // The row limit is written into the SQL text, so cmd keeps the changed CommandText
            // after the call.
            if (top > 0)
            {
                // The match is case-sensitive, so a lowercase "select" or any other statement runs
                // with no limit.
                if (sql.StartsWith("SELECT"))
                {
                    // For "SELECT * FROM t" with top 5, inserting at 6 gives "SELECT TOP 5 * FROM
                    // t"; for "SELECT DISTINCT a FROM t", inserting at 15 (the length of "SELECT
                    // DISTINCT") gives "SELECT DISTINCT TOP 5 a FROM t".
                    sql = sql.Insert(sql.StartsWith("SELECT DISTINCT ") ? 15 : 6, " TOP " + top.ToString());
                }
            }
            cmd.CommandText = sql;
            SqlDataAdapter da = new SqlDataAdapter((SqlCommand)cmd);
            DataTable dt = new DataTable();
            da.Fill(dt);
            return dt;
        }

        public override IDataReader GetDataReader(IDbCommand cmd, int top)
        {
            // Works like AsDataTable, but CommandText is rewritten only when top is above zero,
            // and the open reader is returned to the caller.
            if (top > 0)
            {
                string sql = cmd.CommandText;
                if (sql.StartsWith("SELECT"))
                {
                    sql = sql.Insert(sql.StartsWith("SELECT DISTINCT ") ? 15 : 6, " TOP " + top.ToString());
                }
                cmd.CommandText = sql;
            }
            cmd.Connection = base.Connection;
            cmd.Transaction = base.Transaction;
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// 错误处理,将系统的错误转化为标准错误.
        /// 如果有需要特殊处理的情况,可以覆盖这个方法.
        /// </summary>
        /// <param name="e">系统产生的错误</param>
        /// <param name="message">返回的错误说明信息</param>
        public override ExceptionTypes ErrorHandler(Exception e, out string message)
        {
            message = "";
            if (!(e is SqlException))
            {
                message = "";
                return ExceptionTypes.Unknown;
            }
            // Leading errors numbered 3621 are skipped, and the first error with any other number
            // decides the result.
            SqlException se = (SqlException)e;
            int i;
            for (i = 0; i < se.Errors.Count; i++)
            {
                if (se.Errors[i].Number != 3621) break;
            }
            int n = se.Errors[i].Number;
            // Numbers are split into ranges before the exact checks; 0 returns FaultWhirling with
            // an empty message.
            if (n <= 544)
            {
                if (n == 0) return ExceptionTypes.FaultWhirling;
                if (n == 515)
                {
                    message = "参考：" + se.Message;
                    return ExceptionTypes.NotNull;
                }
                else if (n == 544)
                {
                    message = "参考：" + se.Message;
                    return ExceptionTypes.InvalidSetValue;
                }
            }
            else
            {
                if (n <= 2627)
                {
                    if (n == 547)
                    {
                        message = "参考：" + se.Message;
                        return ExceptionTypes.ForeignKey;
                    }
                    else if (n == 2627)
                    {
                        // A 2627 error gets a fixed message instead of the server text.
                        message = "数据重复！";
                        return ExceptionTypes.KeyDuplicate;
                    }
                }
                else
                {
                    if (n == 8152)
                    {
                        // The 8152 case returns with the message still empty.
                        return ExceptionTypes.MoreThanLength;
                    }
                    else if (n == 8178)
                    {
                        message = "参考：" + se.Message;
                        return ExceptionTypes.StrongType;
                    }
                }
            }
            // Any number not matched above falls through to here; the message gets one block per
            // error with its index, Number and Source, but repeats the exception's overall Message
            // each time.
            message = "数据库操作异常:";
            for (i = 0; i < se.Errors.Count; i++)
            {
                message += "Index #" + i + "\nMessage: " + se.Message + "\nNative: " + se.Errors[i].Number.ToString() + "\nSource: " + se.Errors[i].Source + "\n";
            }
            return ExceptionTypes.DatabaseException;
        }

        public override IDataAdapter GetAdapter(IDbCommand cmd)
        {
            // The cast throws if cmd is not a SqlCommand.
            SqlDataAdapter da = new SqlDataAdapter();
            da.SelectCommand = (SqlCommand)cmd;
            cmd.Connection = base.Connection;
            cmd.Transaction = base.Transaction;
            return da;
        }

        public override Streaming GetCopy()
        {
            // The copy gets the same name and connection string but its own new SqlConnection, and
            // this instance's Transaction is not passed on.
            return new MsSqlServer(DbName, base.ConnectionString);
        }

        /// <summary>
        /// 用指定的查询命令取得第一行数据.
        /// </summary>
        /// <param name="cmd">查询命令组</param>
        /// <returns>System.Data.DataRow 取得的DataRow</returns>
        public override DataRow GetDataRow(IDbCommand cmd)
        {
            cmd.Connection = base.Connection;
            cmd.Transaction = base.Transaction;
            SqlDataAdapter adc = new SqlDataAdapter();
            adc.SelectCommand = (SqlCommand)cmd;
            // The whole result set is filled before only the first row is kept; null is returned
            // when there are no rows.
            DataTable dtbTemp = new DataTable();
            adc.Fill(dtbTemp);
            if (dtbTemp.Rows.Count > 0)
            {
                return dtbTemp.Rows[0];
            }
            return null;
        }

        public override string GetStringParameter(string name, int i)
        {
            // The position i is ignored, because SQL Server binds parameters by name.
            return "@" + name;
        }

        /// <summary>
        /// 对SqlConnection对象初始化
        /// </summary>
        /// <param name="connectionString">初始化 connection的字符串。</param>
        public override void Initialize(string connectionString)
        {
            // The OLE DB provider key is removed because SqlConnection does not accept it.
            base.ConnectionString = connectionString.Replace("Provider=SQLOLEDB.1;", "");
            try
            {
                base.Connection = new SqlConnection(base.ConnectionString);
                base.Connection.Open();
            }
            catch (SqlException e)
            {
                //SQL Server 不存在或访问被拒绝。
                try
                {
                    if (base.Connection.State != ConnectionState.Closed)
                    {
                        base.Connection.Close();
                    }
                    // On the first failure the connection is tried once more with pooling turned
                    // off; if that fails too, error 17 is reported as DatabaseDidNotExist and
                    // anything else as DatabaseException, with both messages joined.
                    base.Connection = new SqlConnection(base.ConnectionString + ";Pooling=false");
                    base.Connection.Open();
                }
                catch (SqlException e1)
                {
                    if (e1.Number == 17)
                    {
                        throw new StreamException("数据库不存在！参考：" + e.Message + "." + e1.Message, ExceptionTypes.DatabaseDidNotExist);
                    }
                    else throw new StreamException("连接数据库失败！参考：" + e.Message + "." + e1.Message, ExceptionTypes.DatabaseException);
                }
            }
            finally
            {
                // Whether the test succeeds or not, the connection is closed, so Initialize never
                // leaves it open.
                if (base.Connection != null)
                {
                    base.Connection.Close();
                }
            }
        }

        /// <summary>
        /// 对传进来的command 执行插入操作
        /// </summary>
        /// <param name="cmd">要执行的command</param>
        /// <param name="identity">插入时自动生成的 ID</param>
        /// <returns>返回的被影响的行数</returns>
        public override int InsertRecord(IDbCommand cmd, out object identity)
        {
            int rowAffected = 0;
            cmd.Transaction = base.Transaction;
            cmd.Connection = base.Connection;
            rowAffected = cmd.ExecuteNonQuery();
            // The same command object is reused on the same connection and transaction, so the
            // identity query runs in the same session straight after the insert; the original
            // insert text is lost from cmd.
            cmd.CommandText = GET_IDENTITY;
            identity = cmd.ExecuteScalar(); //自动 生成的 ID
            return rowAffected;
        }

        public override SqlValueTypes SqlValueType(DbType type)
        {
            // Only Boolean gets its own value type, and every other DbType is treated as Char.
            if (type == DbType.Boolean) return SqlValueTypes.Boolean;
            return SqlValueTypes.Char;
        }

        #endregion
    }
}
