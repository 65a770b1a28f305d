using System.Data;
using System.Linq;

using Torvoza.Kingshop.NewDal;

using Xunit;

namespace KingshopDal.Tests
{
    public class ReconciliationTests : DbTest
    {
        private readonly KS2_OnlineRefund _dal = new KS2_OnlineRefund();

        private static string[] Column(DataTable dt, string column)
        {
            return dt.Rows.Cast<DataRow>().Select(r => r[column].ToString()).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void GetRefundData_ReturnsOrdersLinesReceivedSizesAndOpenRefundsAndExchanges()
        {
            Exec(@"UPDATE PuReceipt SET ReturnExpressNo = 'SF1' WHERE PureceiptID = 'P1';
                   UPDATE KS2_RetailOrderGoods SET ReturnExpressNo = 'YT9', ReturnLogisticsName = 'YTO' WHERE AutoID = 1;
                   INSERT INTO PuReceiptSSGoods VALUES ('SS1', 'P1', 'G1');
                   INSERT INTO PuReceiptSSDetail VALUES ('SS1', '01', 'L', 1, 3, 0, 0);
                   INSERT INTO KS2_OnlineGoods VALUES ('SHOP01', 'B1', 'OG-B1');
                   INSERT INTO KS2_OrderGoodsRefundStatusAdd VALUES (18, 'CLOSED', 'X_CLOSED');
                   INSERT INTO KS2_OnlineRefund (RefundId, EOrderGoodsID, Status, KSCustomer_ID) VALUES
                       ('RF1', 'E1-1', 'WAIT_SELLER_AGREE', 'SHOP01'), ('RF2', 'E1-1', 'CLOSED', 'SHOP01'), ('RF3', 'E1-1', 'X_CLOSED', 'SHOP01');
                   INSERT INTO KS2_ExchangeOrderStatusAdd VALUES (18, 8, 'done');
                   INSERT INTO KS2_OnlineExchange (DisputeID, BizOrderID, KSCustomer_ID, Status) VALUES
                       ('X1', 'E1-1', 'SHOP01', 'open'), ('X2', 'E1-1', 'SHOP01', 'done'), ('X3', 'E1-1', 'SHOP01', 'SUCCESS');");
            DataTable input = Keys("PureceiptID", "P1");
            input.Columns.Add("RetailOrderID");

            DataSet ds = _dal.GetRefundData(input);

            Assert.Equal("R1", ds.Tables["KS2_RetailOrder"].Rows.Cast<DataRow>().Single()["RetailOrderID"]);
            DataRow line = ds.Tables["KS2_RetailOrderGoods"].Rows.Cast<DataRow>().Single();
            // The receipt's express number replaces the line's YT9, while the logistics name comes
            // from the line.
            Assert.Equal("SF1", line["ReturnExpressNo"]);
            Assert.Equal("YTO", line["ReturnLogisticsName"]);
            // WebBarcodeNum comes from KS2_OnlineGoods, not from the line's W-B1.
            Assert.Equal("OG-B1", line["WebBarcodeNum"]);
            // ActualQuantity 1 is the received detail's first size quantity, slot S1, where size M
            // sits.
            Assert.Equal(1, line["ActualQuantity"]);
            // Only the open refund RF1 and the open exchange X1 are returned.
            Assert.Equal(new[] { "RF1" }, Column(ds.Tables["KS2_OnlineRefund"], "RefundId"));
            Assert.Equal(new[] { "X1" }, Column(ds.Tables["KS2_OnlineExchange"], "DisputeID"));

            // Without a RetailOrderID column in the input, only two tables come back.
            Assert.Equal(2, _dal.GetRefundData(Keys("PureceiptID", "P1")).Tables.Count);
        }

        [Fact]
        public void GetRefundData2_TakesReceivedGoodsFromTheCheckOfApplicationsWithoutNotice()
        {
            Exec(@"INSERT INTO KS2_RenoticeApply (RenoticeApplyID, RetailOrderID, CheckID, Status) VALUES ('A2', 'R1', 'CK1', 0);
                   INSERT INTO KS2_RenoticeApplyGoods (RenoticeApplyID, AutoID, KSAutoID, BarCode, Quantity) VALUES ('A2', 1, 2, 'B2', 1);
                   INSERT INTO vn_Check VALUES ('CK1', 1, '2026-03-02');
                   INSERT INTO vn_CheckGoods VALUES ('CG1', 'CK1', 'G1');
                   INSERT INTO vn_CheckDetail VALUES ('CG1', '01', 'L', 0, 2, 0, 0);
                   INSERT INTO KS2_OnlineGoods VALUES ('SHOP01', 'B2', 'OG-B2');
                   INSERT INTO KS2_OnlineRefund (RefundId, EOrderID, Status, KSCustomer_ID) VALUES ('RF1', 'E1', 'SUCCESS', 'SHOP01');");

            DataSet ds = _dal.GetRefundData2(Keys("RenoticeApplyID", "A2"));

            Assert.Equal("A2", ds.Tables["KS2_RetailOrder"].Rows.Cast<DataRow>().Single()["RenoticeApplyID"]);
            DataRow line = ds.Tables["KS2_RetailOrderGoods"].Rows.Cast<DataRow>().Single();
            Assert.Equal(2, line["KSAutoID"]);
            // ActualQuantity 2 is read from the check's slot S2, which is size L.
            Assert.Equal(2, line["ActualQuantity"]);
            // Refunds are found by the order's EOrderID, and here that includes one with status
            // SUCCESS.
            Assert.Equal(new[] { "RF1" }, Column(ds.Tables["KS2_OnlineRefund"], "RefundId"));
            Assert.Empty(ds.Tables["KS2_OnlineExchange"].Rows);
        }

        [Fact]
        public void GetOXOReturnOnlineRefund_MatchesTheOrderThroughItsChannelNumberAndTheLineThroughTheRefundsBarcode()
        {
            DataTable input = Keys("Order_Return_Id", "OX1");
            input.Columns.Add("EOrderID");
            input.Columns.Add("BarCode");
            input.Columns.Add("Quantity", typeof(int));
            input.Columns.Add("Return_Reason");
            input.Rows[0].ItemArray = new object[] { "OX1", "E1", "B2", 1, "size" };

            DataRow row = _dal.GetOXOReturnOnlineRefund(input).Rows.Cast<DataRow>().Single();

            Assert.Equal("OX1", row["RefundId"]);
            Assert.Equal(60m, row["DiscountPrice"]);
            Assert.Equal("L", row["Size"]);
            Assert.Equal("W01", row["ReturnWarehouse"]);
        }

        [Fact]
        public void GetOnlineRefundID_ReturnsTheChosenApplicationLinesAndFiltersByPlatform()
        {
            Exec(@"INSERT INTO KS2_OnlineRefund (RefundId, EOrderID, EOrderGoodsID) VALUES ('RF1', 'E1', 'E1-1');
                   UPDATE KS2_RetailOrderGoods SET ReturnExpressNo = 'YT9' WHERE AutoID = 1;");
            DataSet ds = new DataSet();
            DataTable keys = Keys("RenoticeApplyID", "A1");
            keys.Columns.Add("AutoID", typeof(int));
            keys.Rows[0]["AutoID"] = 1;
            ds.Tables.Add(keys);

            // The application line leads to refund RF1 through E1-1, to receipt P1 through notice
            // N1, and to the line's express number.
            DataRow row = _dal.GetOnlineRefundID(ds).Rows.Cast<DataRow>().Single();
            Assert.Equal("RF1", row["RefundId"]);
            Assert.Equal("P1", row["PureceiptID"]);
            Assert.Equal("YT9", row["ReturnExpressNo"]);
            // The platform is passed as text. Order R1 is on platform 18, so 18 keeps the row and
            // 2 drops it.
            Assert.Single(_dal.GetOnlineRefundID(ds, "18").Rows);
            Assert.Empty(_dal.GetOnlineRefundID(ds, "2").Rows);
        }

        [Fact]
        public void GetJingDongRefundData_ReturnsPlatformTwoRefundsOfMergedOrdersNewestFirst()
        {
            // R1 moves to platform 2 and R2 is merged into it. RF3 belongs to an unknown order and
            // RF4 has no order at all.
            Exec(@"UPDATE KS2_RetailOrder SET PlatformID = 2 WHERE RetailOrderID = 'R1';
                   INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, MergeRetailOrderID) VALUES ('R2', 'E2', 'R1');
                   INSERT INTO KS2_OnlineRefund (RefundId, EOrderID, BarCode, Created) VALUES
                       ('RF1', 'E1', 'B1', '2026-03-01'), ('RF2', 'E2', 'B1', '2026-03-05'), ('RF3', 'E9', 'B1', '2026-03-09'), ('RF4', '', 'B1', '2026-03-10');");
            DataSet ds = new DataSet();
            ds.Tables.Add(Keys("RenoticeApplyID", "A1"));

            DataTable dt = _dal.GetJingDongRefundData(ds);

            // Refunds of R1 and its merged R2 come back newest first, carrying receipt P1's
            // remark.
            Assert.Equal(new[] { "RF2", "RF1" }, dt.Rows.Cast<DataRow>().Select(r => r["RefundId"].ToString()).ToArray());
            Assert.Equal("got it", dt.Rows[0]["Remark"]);
            Exec("UPDATE KS2_RetailOrder SET PlatformID = 18 WHERE RetailOrderID = 'R1'");
            // Only orders on platform 2 qualify.
            Assert.Empty(_dal.GetJingDongRefundData(ds).Rows);
        }
    }
}
