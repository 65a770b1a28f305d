/*
 * Small lookups for the channel layer: per-channel option switches, the customers a user may see,
 * a platform's refund status mapping and VIP PO cooperation numbers. Most methods open their own
 * connection from DatabaseService.NewDatabase, run one parameterized query and return plain
 * results before that connection closes. GetRightCustomer is the exception: it builds a temp table
 * on the connection the caller passes and returns only the table's name, so the caller must read
 * it on that same open connection. GetPoCooperationNo first copies the caller's DataTable into a
 * temp table so the database can join against it.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

using Microsoft.Practices.EnterpriseLibrary.Data;

using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Entity;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>Channel options: KS2_CustomerOptions holds each channel's switches.</summary>
    public class KS2_OptionsProcess
    {
        public enum OptionsKey
        {
            KS2_JITIsUsePrice
        }

        public bool IsOptionsTrue(string ksCustomerID, OptionsKey key)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                using (DbCommand command = db.GetSqlStringCommand("SELECT OptionValue FROM KS2_CustomerOptions WHERE KSCustomer_ID = @KSCustomer_ID AND OptionKey = @OptionKey"))
                {
                    command.Connection = conn;
                    db.AddInParameter(command, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);
                    db.AddInParameter(command, "OptionKey", DbType.AnsiString, key.ToString());
                    DataTable dt = db.ExecuteDataSet(command).Tables[0];
                    // No matching row gives false; otherwise only a trimmed "1" or "true" in any
                    // case counts as true, so "0", "yes" or NULL all give false.
                    return dt.Rows.Count > 0 && ConvertService.ConvertToBool(dt.Rows[0][0]);
                }
            }
        }
    }

    public class KS2_Customer
    {
        /// <summary>A temp table on conn of the Customer_IDs that the user may see; returns its name.</summary>
        public string GetRightCustomer(string userNo, DbConnection conn)
        {
            Database db = DatabaseService.NewDatabase();
            string name = DatabaseService.NewTempTableName();
            // DISTINCT keeps one row per Customer_ID even when UserRightCustomer lists a customer
            // more than once for this user.
            using (DbCommand command = db.GetSqlStringCommand("SELECT DISTINCT Customer_ID INTO [" + name + "] FROM UserRightCustomer WHERE UserNo = @UserNo"))
            {
                command.Connection = conn;
                db.AddInParameter(command, "UserNo", DbType.AnsiString, userNo);
                command.ExecuteNonQuery();
            }
            // The table exists only on conn and is gone once conn closes.
            return name;
        }
    }

    public class KS2_OrderStatus
    {
        /// <summary>The platform's refund status mapping from KS2_OrderGoodsRefundStatusAdd.</summary>
        public List<KS_OrderGoodsRefundStatusEx> GetKS2_OrderGoodsRefundStatus(int platformID)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                using (DbCommand command = db.GetSqlStringCommand("SELECT StatusID, MappingID FROM KS2_OrderGoodsRefundStatusAdd WHERE PlatformID = @PlatformID"))
                {
                    command.Connection = conn;
                    db.AddInParameter(command, "PlatformID", DbType.Int32, platformID);
                    // ConvertToString turns a NULL StatusID or MappingID into an empty string
                    // rather than null.
                    return db.ExecuteDataSet(command).Tables[0].AsEnumerable()
                        .Select(r => new KS_OrderGoodsRefundStatusEx { ID = ConvertService.ConvertToString(r["StatusID"]), MappingID = ConvertService.ConvertToString(r["MappingID"]) })
                        .ToList();
                }
            }
        }
    }

    public class KS2_VIPJITOrderProcess
    {
        /// <summary>The Po_No values of dt that the channel has a cooperation number for.</summary>
        public DataSet GetPoCooperationNo(DataTable dt, string ksCustomerID)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // dt must have a Po_No column for the join below; every column of dt is copied,
                // with types chosen by DataTableToSqlTmpTable.
                string tbPo = DatabaseService.DataTableToSqlTmpTable(db, conn, dt);
                // Rows whose CooperationNo is NULL or empty are dropped, and DISTINCT leaves one
                // row per Po_No and number pair.
                using (DbCommand command = db.GetSqlStringCommand("SELECT DISTINCT A.Po_No, B.CooperationNo FROM [" + tbPo + "] A INNER JOIN VipPoCooperation B ON A.Po_No = B.Po_No WHERE B.KSCustomer_ID = @KSCustomer_ID AND ISNULL(B.CooperationNo,'') <> ''"))
                {
                    command.Connection = conn;
                    db.AddInParameter(command, "KSCustomer_ID", DbType.AnsiString, ksCustomerID);
                    return db.ExecuteDataSet(command);
                }
            }
        }
    }
}
