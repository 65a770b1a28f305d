// Stand-in for Enterprise Library Data's Database: the members the library calls, run on a local
// PostgreSQL server through Npgsql. The T-SQL text is rewritten by TSqlAdapter.
using System;
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public abstract class Database
    {
        private readonly string _connectionString;

        protected Database(string connectionString)
        {
            _connectionString = connectionString;
        }

        public DbConnection CreateConnection()
        {
            return new NpgsqlConnection(_connectionString);
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            return new NpgsqlCommand(TSqlAdapter.Translate(query));
        }

        /// <summary>
        /// Strings go untyped, so PostgreSQL takes their type from where they stand, as SQL Server
        /// converts them; Booleans go as 1/0, as a bit does. Names match without case.
        /// </summary>
        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            NpgsqlParameter parameter = new NpgsqlParameter { ParameterName = name };
            if (value == null || value == DBNull.Value || value is string || value is bool)
            {
                parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
                parameter.Value = value is bool b ? (b ? "1" : "0") : value ?? DBNull.Value;
            }
            else
            {
                parameter.Value = value;
            }
            command.Parameters.Add(parameter);
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            DataSet ds = new DataSet();
            Run(command, () => new NpgsqlDataAdapter((NpgsqlCommand)command).Fill(ds));
            return ds;
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            return Run(command, command.ExecuteNonQuery);
        }

        /// <summary>
        /// Runs on the command's own connection and transaction when the caller set them; only a
        /// command with no connection gets one of its own.
        /// </summary>
        private T Run<T>(DbCommand command, Func<T> action)
        {
            if (command.Connection != null)
            {
                return action();
            }
            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                command.Connection = conn;
                try
                {
                    return action();
                }
                finally
                {
                    command.Connection = null;
                }
            }
        }
    }
}
