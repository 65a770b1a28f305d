using System.Data;
using System.Data.Common;

using Torvoza.Common.Dal;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KingshopDal.Tests
{
    /// <summary>
    /// Test data helper: plain PostgreSQL on the database that db/setup.sh made. Every test starts
    /// from empty tables (SysOptions back to its defaults) and the shared seed below.
    /// </summary>
    public abstract class DbTest
    {
        protected DbTest()
        {
            Exec(@"DO $$ DECLARE t text; BEGIN
                     FOR t IN SELECT tablename FROM pg_tables WHERE schemaname = 'public' AND tablename <> 'sysoptions' LOOP
                       EXECUTE 'TRUNCATE ' || quote_ident(t); END LOOP; END $$;
                   UPDATE SysOptions SET OptionValue = '0' WHERE OptionKey = 'KS2_JITCreateRenoticeNoSplitByVipPO';" + Seed);
        }

        /// <summary>
        /// Channel SHOP01 (platform 18) and JD01 (platform 2) of customer C01; goods G1 in sizes M
        /// (S1) and L (S2); order R1 (E1) with lines 1 (B1) and 2 (B2); application A1 for line 1
        /// with notice N1 and its receipt P1.
        /// </summary>
        private const string Seed = @"
            INSERT INTO Customer VALUES ('C01', 'Shop', 'SH', 0.8);
            INSERT INTO Warehouse VALUES ('W01', 'Main');
            INSERT INTO KS2_Customer VALUES ('SHOP01', 'C01', 18, 'W01'), ('JD01', 'C01', 2, 'W01');
            INSERT INTO BarCode VALUES ('B1', 'G1', '01', 'L', 'M'), ('B2', 'G1', '01', 'L', 'L');
            INSERT INTO vGoodsSize VALUES ('G1', 'M', 'S1'), ('G1', 'L', 'S2');
            INSERT INTO vGoodsColor VALUES ('G1', '01', 'Red');
            INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, KSCustomer_ID, PlatformID, BarCode, ReceiverName, BuyerNo)
                VALUES ('R1', 'E1', 'SHOP01', 18, 'B1', 'Li Lei', 'buyer1');
            INSERT INTO KS2_RetailOrderGoods (AutoID, RetailOrderID, BarCode, EOrderGoodsID, WebGoodsName, WebBarcodeNum, Quantity, DiscountPrice, TotalFee)
                VALUES (1, 'R1', 'B1', 'E1-1', 'Shirt M', 'W-B1', 2, 50, 100), (2, 'R1', 'B2', 'E1-2', 'Shirt L', 'W-B2', 1, 60, 60);
            INSERT INTO KS2_RenoticeApply (RenoticeApplyID, RenoticeID, RetailOrderID, Status, Warehouse_No, ApplyDate)
                VALUES ('A1', 'N1', 'R1', 0, 'W01', '2026-03-01');
            INSERT INTO KS2_RenoticeApplyGoods (RenoticeApplyID, AutoID, KSAutoID, BarCode, Goods_No, ColorID, Long, Size, Quantity, ReturnPrice, Remark)
                VALUES ('A1', 1, 1, 'B1', 'G1', '01', 'L', 'M', 1, 50, 'old');
            INSERT INTO Renotice (RenoticeID, Remark) VALUES ('N1', 'notice');
            INSERT INTO PuReceipt (PureceiptID, RenoticeID, RetailOrderID, Remark) VALUES ('P1', 'N1', 'R1', 'got it');";

        public static void Exec(string sql)
        {
            using (DbConnection conn = Open())
            using (DbCommand command = conn.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql)
        {
            using (DbConnection conn = Open())
            using (DbCommand command = conn.CreateCommand())
            {
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }

        public static DataTable Query(string sql)
        {
            using (DbConnection conn = Open())
            using (DbCommand command = conn.CreateCommand())
            {
                command.CommandText = sql;
                DataTable dt = new DataTable();
                dt.Load(command.ExecuteReader());
                dt.PrimaryKey = null;
                foreach (DataColumn c in dt.Columns) c.ReadOnly = false;
                return dt;
            }
        }

        /// <summary>A one-column table of rows, for the jobs that take their keys as a DataTable.</summary>
        public static DataTable Keys(string column, params object[] values)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add(column, values.Length > 0 ? values[0].GetType() : typeof(string));
            foreach (object v in values) dt.Rows.Add(v);
            return dt;
        }

        private static DbConnection Open()
        {
            DbConnection conn = DatabaseService.NewDatabase().CreateConnection();
            conn.Open();
            return conn;
        }
    }
}
