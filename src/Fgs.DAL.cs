using System.Data;
using System.Data.Common;

using Microsoft.Practices.EnterpriseLibrary.Data;

using Torvoza.Common.Dal;

namespace Fgs.DAL
{
    public static class Generic
    {
        /// <summary>A system option's value from SysOptions, or null when it is not set.</summary>
        public static object GetOptions(Database db, DbConnection conn, string key)
        {
            using (DbCommand command = db.GetSqlStringCommand("SELECT OptionValue FROM SysOptions WHERE OptionKey = @OptionKey"))
            {
                command.Connection = conn;
                db.AddInParameter(command, "OptionKey", DbType.AnsiString, key);
                DataTable dt = db.ExecuteDataSet(command).Tables[0];
                return dt.Rows.Count > 0 ? dt.Rows[0][0] : null;
            }
        }
    }

    public static class Price
    {
        /// <summary>
        /// A temp table on conn with Goods_No and BuPrice: the customer's adjusted batch price of
        /// each goods number in goodsTable. Returns its name.
        /// </summary>
        public static string GetPriceTableByBatch(Database db, DbConnection conn, string customerID, string goodsTable)
        {
            string name = DatabaseService.NewTempTableName();
            using (DbCommand command = db.GetSqlStringCommand("SELECT DISTINCT A.Goods_No, P.BuPrice INTO [" + name + "] FROM [" + goodsTable + "] A INNER JOIN BatchPriceAdjust P ON A.Goods_No = P.Goods_No WHERE P.Customer_ID = @Customer_ID"))
            {
                command.Connection = conn;
                db.AddInParameter(command, "Customer_ID", DbType.AnsiString, customerID);
                command.ExecuteNonQuery();
            }
            return name;
        }
    }
}
