using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// The database of the retail system and the temp tables that the data-access classes build on
    /// their own connection.
    /// </summary>
    public static class DatabaseService
    {
        /// <summary>The setting that holds the connection string.</summary>
        public const string ConnectionSetting = "KINGSHOP_CONNECTION";

        public static Database NewDatabase()
        {
            string connectionString = Environment.GetEnvironmentVariable(ConnectionSetting);
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                connectionString = "Host=localhost;Database=kingshop;Username=kingshop;Password=kingshop";
            }
            return new SqlDatabase(connectionString);
        }

        /// <summary>A new local temp table name; the table lives only for its connection.</summary>
        public static string NewTempTableName()
        {
            return "#" + Guid.NewGuid().ToString("N");
        }

        /// <summary>Creates a temp table on conn with dt's columns and inserts every row.</summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt)
        {
            string name = NewTempTableName();
            List<DataColumn> columns = dt.Columns.Cast<DataColumn>().ToList();
            string definition = string.Join(", ", columns.Select(c => "[" + c.ColumnName + "] " + SqlType(c.DataType)));
            using (DbCommand command = db.GetSqlStringCommand("CREATE TABLE [" + name + "] (" + definition + ")"))
            {
                command.Connection = conn;
                command.ExecuteNonQuery();
            }
            string insert = "INSERT INTO [" + name + "] (" + string.Join(", ", columns.Select(c => "[" + c.ColumnName + "]"))
                + ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@P" + i)) + ")";
            using (DbCommand command = db.GetSqlStringCommand(insert))
            {
                command.Connection = conn;
                foreach (DataRow row in dt.Rows)
                {
                    command.Parameters.Clear();
                    for (int i = 0; i < columns.Count; i++)
                    {
                        db.AddInParameter(command, "P" + i, DbType.Object, row[i]);
                    }
                    command.ExecuteNonQuery();
                }
            }
            return name;
        }

        private static string SqlType(Type type)
        {
            if (type == typeof(bool)) return "BIT";
            if (type == typeof(short) || type == typeof(byte)) return "SMALLINT";
            if (type == typeof(int)) return "INT";
            if (type == typeof(long)) return "BIGINT";
            if (type == typeof(decimal)) return "DECIMAL(38,10)";
            if (type == typeof(double) || type == typeof(float)) return "FLOAT";
            if (type == typeof(DateTime)) return "DATETIME";
            return "NVARCHAR(MAX)";
        }
    }

    public static class Tool
    {
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt)
        {
            return DatabaseService.DataTableToSqlTmpTable(db, conn, dt);
        }

        public static void CreateIndex(Database db, DbConnection conn, StringBuilder sb, string table, string column)
        {
            CreateIndex(db, conn, null, sb, table, column);
        }

        public static void CreateIndex(Database db, DbConnection conn, DbTransaction tran, StringBuilder sb, string table, string column)
        {
            RunIndex(db, conn, tran, sb, "CREATE INDEX", table, column);
        }

        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string table, string column)
        {
            RunIndex(db, conn, null, sb, "CREATE CLUSTERED INDEX", table, column);
        }

        /// <summary>The index SQL goes into the caller's sb, so the caller's log shows it.</summary>
        private static void RunIndex(Database db, DbConnection conn, DbTransaction tran, StringBuilder sb, string create, string table, string column)
        {
            sb.Length = 0;
            sb.AppendFormat("{0} [IX_{1}_{2}] ON [{1}]([{2}])", create, table, column);
            using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
            {
                command.Connection = conn;
                command.Transaction = tran;
                ExecuteNonQueryForLog(command);
            }
        }

        /// <summary>Runs the command; on failure logs its SQL and rethrows.</summary>
        public static int ExecuteNonQueryForLog(DbCommand command)
        {
            try
            {
                return command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Tool(ExecuteNonQueryForLog)", ex, command.CommandText);
                throw;
            }
        }

        /// <summary>How many size columns S1..Sn the size tables hold, from the system options.</summary>
        public static int GetSizeCount()
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                return Convert.ToInt32(Fgs.DAL.Generic.GetOptions(db, conn, "SizeCount"));
            }
        }
    }

    public static class Commons
    {
        /// <summary>
        /// The size column list prefixS1,prefixS2,...; count 0 means all size columns. No caller
        /// sets flag; it is kept for the callers' signature.
        /// </summary>
        public static string GetListSizeString(int count, string prefix, bool flag)
        {
            if (count == 0) count = Tool.GetSizeCount();
            return string.Join(",", Enumerable.Range(1, count).Select(i => prefix + "S" + i));
        }
    }

    public static class IDHelper
    {
        /// <summary>
        /// The next bill number: prefix + middle + a number one past the highest stored in
        /// table.column with that start, zero-padded to length (notice T000123).
        /// </summary>
        public static string GetBillNo(string prefix, string table, string column, string middle, int length)
        {
            string start = prefix + middle;
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                string sql = string.Format("SELECT [{1}] FROM [{0}] WHERE [{1}] LIKE @Start", table, column);
                using (DbCommand command = db.GetSqlStringCommand(sql))
                {
                    command.Connection = conn;
                    db.AddInParameter(command, "Start", DbType.AnsiString, start + "%");
                    long last = 0;
                    foreach (DataRow row in db.ExecuteDataSet(command).Tables[0].Rows)
                    {
                        long number;
                        if (long.TryParse(row[0].ToString().Substring(start.Length), out number) && number > last) last = number;
                    }
                    return start + (last + 1).ToString().PadLeft(length, '0');
                }
            }
        }
    }
}
