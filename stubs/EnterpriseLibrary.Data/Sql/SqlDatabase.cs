// Stand-in for Enterprise Library Data's SqlDatabase: a Database on the local PostgreSQL server.
namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    public class SqlDatabase : Database
    {
        public SqlDatabase(string connectionString) : base(connectionString)
        {
        }
    }
}
