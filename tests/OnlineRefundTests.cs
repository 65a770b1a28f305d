using System;
using System.Data;
using System.Linq;

using Torvoza.Kingshop.NewDal;

using Xunit;

namespace KingshopDal.Tests
{
    public class OnlineRefundTests : DbTest
    {
        private readonly KS2_OnlineRefund _dal = new KS2_OnlineRefund();

        /// <summary>
        /// Returns the sorted values of one column, so asserts do not depend on row order.
        /// </summary>
        private static string[] Ids(DataTable dt, string column = "RefundId")
        {
            return dt.Rows.Cast<DataRow>().Select(r => r[column].ToString()).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void LookupsBySubOrderAndOrder_ReturnOnlyOpenRefundsAndWaitingExchanges()
        {
            // RF2's status paid is linked to SUCCESS for platform 18 and RF3 is CLOSED, so only
            // RF1 and RF4 count as open. Of the exchanges, only X1 has the waiting status together
            // with NewExchangeRepair 0.
            Exec(@"INSERT INTO KS2_OrderGoodsRefundStatusAdd VALUES (18, 'SUCCESS', 'paid');
                   INSERT INTO KS2_OnlineRefund (RefundId, EOrderID, EOrderGoodsID, Barcode, Status, KSCustomer_ID) VALUES
                       ('RF1', 'E1', 'E1-1', 'B1', 'WAIT_SELLER_AGREE', 'SHOP01'), ('RF2', 'E1', 'E1-1', 'B1', 'paid', 'SHOP01'),
                       ('RF3', 'E1', 'E1-1', 'B1', 'CLOSED', 'SHOP01'), ('RF4', 'E1', 'E1-1', 'B2', '待收货', 'SHOP01');
                   INSERT INTO KS2_OnlineExchange (DisputeID, BizOrderID, Status, NewExchangeRepair) VALUES
                       ('X1', 'E1-1', '买家已退货，待收货', 0), ('X2', 'E1-1', '买家已退货，待收货', 1), ('X3', 'E1-1', '换货关闭', NULL);");

            Assert.Equal(new[] { "RF1", "RF4" }, Ids(_dal.GetOnlineRefundByEOrderGoodsID("E1-1")));
            DataTable exchanges = _dal.GetOnlineExchangeByEOrderGoodsID("E1-1");
            Assert.Equal(new[] { "X1" }, Ids(exchanges, "DisputeID"));
            Assert.Equal("E1-1", exchanges.Rows[0]["EOrderGoodsID"]);
            // The order-level lookup also filters on barcode: B1 gives RF1 and B2 gives RF4.
            Assert.Equal(new[] { "RF1" }, Ids(_dal.JingDongConfirmReturnDataByEOrderID("E1", "B1")));
            Assert.Equal(new[] { "RF4" }, Ids(_dal.JingDongConfirmReturnDataByEOrderID("E1", "B2")));
        }

        [Fact]
        public void UpdateOnlineRefundNum_FillsZeroQuantitiesOfThePlatformFromTheOrderLines()
        {
            Exec(@"UPDATE KS2_RetailOrderGoods SET RefundID = 'RF1' WHERE AutoID = 1;
                   UPDATE KS2_RetailOrderGoods SET RefundID = 'RF2' WHERE AutoID = 2;
                   INSERT INTO KS2_OnlineRefund (RefundId, Barcode, Num, KSCustomer_ID) VALUES
                       ('RF1', 'B1', 0, 'SHOP01'), ('RF2', 'B2', 0, 'JD01'), ('RF3', 'B1', 0, 'SHOP01');");

            _dal.UpdateOnlineRefundNum(18);

            // Only RF1, on platform 18, takes its line's quantity of 2; RF2 and RF3 keep 0.
            Assert.Equal("RF1:2,RF2:0,RF3:0", Scalar("SELECT string_agg(RefundId || ':' || Num, ',' ORDER BY RefundId) FROM KS2_OnlineRefund"));
        }

        /// <summary>
        /// Builds a one-row table in the GetOnlinRefundEmpty schema for order E1, channel SHOP01
        /// and Num 1. A null barcode is stored as DBNull.
        /// </summary>
        private DataTable Refund(string refundId, string eorderGoodsID, string status, string barcode = null)
        {
            DataTable dt = _dal.GetOnlinRefundEmpty();
            DataRow row = dt.NewRow();
            row["RefundId"] = refundId;
            row["EOrderID"] = "E1";
            row["EOrderGoodsID"] = eorderGoodsID;
            row["Status"] = status;
            row["Barcode"] = (object)barcode ?? DBNull.Value;
            row["KSCustomer_ID"] = "SHOP01";
            row["Num"] = 1;
            row["Created"] = new DateTime(2026, 3, 1);
            dt.Rows.Add(row);
            return dt;
        }

        [Fact]
        public void SaveOnlineRefund_InsertsAndUpdatesRefundsAndWritesTheShippingNumberBack()
        {
            Exec(@"INSERT INTO KS2_OrderGoodsRefundStatusAdd VALUES (18, 'WAIT_SELLER_AGREE', 'wait');
                   INSERT INTO KS2_OnlineRefund (RefundId, EOrderID, EOrderGoodsID, Status, Num, KSCustomer_ID) VALUES ('RF1', 'E1', 'E1-1', 'old', 0, 'SHOP01');");
            // RF1 exists and is updated with express details. RF2 is new, has no barcode and
            // points at line E1-2.
            DataTable dt = Refund("RF1", "E1-1", "SUCCESS", "B1");
            dt.Rows[0]["CompanyName"] = "SF";
            dt.Rows[0]["ExpressNo"] = "SF100";
            dt.Merge(Refund("RF2", "E1-2", "wait"));

            _dal.SaveOnlineRefund(dt);

            // RF1 gets the new status and Num, but its Barcode stays NULL, and it is flagged
            // IsUpdateExpressNo 1. The new RF2 takes barcode B2 from its order line and gets flag
            // 0.
            Assert.Equal("RF1:SUCCESS:1:-:1,RF2:wait:1:B2:0", Scalar(@"SELECT string_agg(RefundId || ':' || Status || ':' || Num || ':' || COALESCE(Barcode, '-')
                || ':' || IsUpdateExpressNo, ',' ORDER BY RefundId) FROM KS2_OnlineRefund"));
            Assert.Equal("1:SUCCESS:SF100:SF,2:WAIT_SELLER_AGREE::", Scalar(@"SELECT string_agg(AutoID || ':' || RefundStatus || ':' || COALESCE(ReturnExpressNo, '')
                || ':' || COALESCE(ReturnLogisticsName, ''), ',' ORDER BY AutoID) FROM KS2_RetailOrderGoods"));
            // The company and number are appended to notice N1's remark, and the number becomes
            // both its Manual_ID and application A1's ReturnExpressNo.
            Assert.Equal("notice，SF，SF100|SF100", Scalar("SELECT Remark || '|' || Manual_ID FROM Renotice"));
            Assert.Equal("SF100", Scalar("SELECT ReturnExpressNo FROM KS2_RenoticeApply"));
        }

        [Fact]
        public void UpdateOnlineRefundByOriginalOrder_FillsTheCopyFromTheOrderAndStoresNothing()
        {
            // RF1 has Num 0 and HasGoodReturn 1, RF2 has only Num 0, and RF3 keeps Num 1.
            DataTable dt = Refund("RF1", "E1-1", "x");
            dt.Merge(Refund("RF2", "E1-2", "x"));
            dt.Merge(Refund("RF3", "E1-1", "x"));
            dt.Rows[0]["Num"] = 0;
            dt.Rows[0]["HasGoodReturn"] = 1;
            dt.Rows[1]["Num"] = 0;

            DataTable result = _dal.UpdateOnlineRefundByOriginalOrder(dt);

            Assert.Equal("RF1:2:100:50,RF2:0:60:60,RF3:1::", string.Join(",", result.Select("", "RefundId").Select(r =>
                $"{r["RefundId"]}:{r["Num"]}:{r["RefundFee"]:0.##}:{r["Price"]:0.##}")));
            // The method only changes the passed table and writes no refund.
            Assert.Equal(0L, Scalar("SELECT count(*) FROM KS2_OnlineRefund"));
        }

        [Fact]
        public void SaveApiOnlineRefund_SavesRefundsOrderLinesAndTheRawApiRows()
        {
            Exec(@"INSERT INTO KS2_OnlineRefund (RefundId, Status, KSCustomer_ID) VALUES ('RF1', 'old', 'SHOP01');
                   INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, KSCustomer_ID, PlatformID) VALUES ('R3', 'J3', 'JD01', 2), ('R4', 'J4', 'JD01', 18), ('R5', 'J5', 'JD01', 2);
                   INSERT INTO KS2_RetailOrderGoods (AutoID, RetailOrderID, BarCode, EOrderGoodsID) VALUES (5, 'R3', 'B1', ''), (6, 'R4', 'B1', ''), (7, 'R5', 'B1', ''), (8, 'R3', 'B2', '');
                   INSERT INTO KS2_RenoticeApply (RenoticeApplyID, RenoticeID, RetailOrderID) VALUES ('A5', 'N5', 'R3'), ('A7', 'N7', 'R5');
                   INSERT INTO KS2_RenoticeApplyGoods (RenoticeApplyID, AutoID, KSAutoID) VALUES ('A5', 5, 5), ('A7', 7, 7);");
            // Builds an empty table with the KS2_OnlineRefundInfo columns plus a text
            // KSCustomer_ID.
            DataTable dt = Query("SELECT *, ''::text AS KSCustomer_ID FROM KS2_OnlineRefundInfo WHERE 1 = 2");
            dt.Rows.Add(dt.NewRow());
            dt.Rows.Add(dt.NewRow());
            foreach (var (row, values) in dt.Rows.Cast<DataRow>().Zip(new[] {
                new object[] { "RF1", "E1", "E1-1", "", "SHOP01", 2, "SF", "SF100" }, new object[] { "RF3", "J3", "", "B1", "JD01", 1, "JD", "JD9" } }))
            {
                row["RefundID"] = values[0];
                row["OrderID"] = values[1];
                row["SubOrderID"] = values[2];
                row["SkuID"] = values[3];
                row["KSCustomer_ID"] = values[4];
                row["RefundType"] = values[5];
                row["LogisticsName"] = values[6] ?? DBNull.Value;
                row["ExpressNo"] = values[7] ?? DBNull.Value;
                row["RefundStatus"] = "SUCCESS";
                row["RefundReason"] = "size";
                row["Quantity"] = 3;
                row["RefundPrice"] = 49.5m;
                row["RefundTime"] = new DateTime(2026, 3, 1);
            }

            _dal.SaveApiOnlineRefund(dt);

            // RefundFee is Quantity x RefundPrice = 3 x 49.5 = 148.5, and Num is 3. RefundType 2
            // gives HasGoodReturn 0 and type 1 gives 1. RF1 keeps its SubOrderID as EOrderGoodsID,
            // while RF3 has none.
            Assert.Equal("RF1:SUCCESS:0:148.5000:3:E1-1:SF100,RF3:SUCCESS:1:148.5000:3::JD9", Scalar(@"SELECT string_agg(RefundId || ':' || Status || ':' || HasGoodReturn
                || ':' || RefundFee || ':' || Num || ':' || EOrderGoodsID || ':' || COALESCE(ExpressNo, ''), ',' ORDER BY RefundId) FROM KS2_OnlineRefund"));
            // RF3 has no sub-order, so its SkuID becomes the Barcode.
            Assert.Equal("B1", Scalar("SELECT Barcode FROM KS2_OnlineRefund WHERE RefundId = 'RF3'"));
            Assert.Equal("1:RF1:SUCCESS:148.5000:0,2:-:-:-:-,5:RF3:SUCCESS:148.5000:1,6:-:-:-:-,7:-:-:-:-,8:-:-:-:-", Scalar(@"SELECT string_agg(AutoID || ':' || COALESCE(RefundID, '-')
                || ':' || COALESCE(RefundStatus, '-') || ':' || COALESCE(RefundAmount::text, '-') || ':' || COALESCE(HasGoodsReturn::text, '-'), ',' ORDER BY AutoID) FROM KS2_RetailOrderGoods"));
            Assert.Equal("5:JD9,7:", Scalar("SELECT string_agg(AutoID || ':' || COALESCE(ReturnExpressNo, ''), ',' ORDER BY AutoID) FROM KS2_RetailOrderGoods WHERE AutoID IN (5, 7)"));
            Assert.Equal("RF1:size,RF3:size", Scalar("SELECT string_agg(RefundID || ':' || RefundReason, ',' ORDER BY RefundID) FROM KS2_OnlineRefundInfo"));

            // A second save of the same rows updates the stored raw row of RF1 instead of adding
            // another.
            dt.Rows[0]["RefundReason"] = "colour";
            _dal.SaveApiOnlineRefund(dt);
            Assert.Equal("RF1:colour,RF3:size", Scalar("SELECT string_agg(RefundID || ':' || RefundReason, ',' ORDER BY RefundID) FROM KS2_OnlineRefundInfo"));
        }

        [Fact]
        public void LockOrderProcessStatus_TakesFreeOrExpiredRefundsAndUnlockFreesThem()
        {
            // RF1 is free, RF2 is held by another user for five more minutes, and RF3's hold ran
            // out a minute ago.
            Exec(@"INSERT INTO KS2_OnlineRefund (RefundId, ProcessLockUser, SortingOccupyTime) VALUES
                       ('RF1', NULL, NULL), ('RF2', 'other', getdate() + interval '5 minutes'), ('RF3', 'old', getdate() - interval '1 minute');");
            string processID = null;

            // processID starts null and is filled by the call, which returns the rows it locked.
            DataTable locked = _dal.LockOrderProcessStatus(Keys("RefundId", "RF1", "RF2", "RF3"), ref processID);

            Assert.Equal(new[] { "RF1", "RF3" }, Ids(locked));
            // Both taken refunds carry the new ID and a hold ending about ten minutes ahead.
            Assert.Equal(2L, Scalar($"SELECT count(*) FROM KS2_OnlineRefund WHERE ProcessLockUser = '{processID}' AND SortingOccupyTime BETWEEN getdate() + interval '9 minutes' AND getdate() + interval '10 minutes'"));
            string other = null;
            // A second caller gets nothing, because RF1 is now held and RF2 still is.
            Assert.Empty(_dal.LockOrderProcessStatus(Keys("RefundId", "RF1", "RF2"), ref other).Rows);

            _dal.UnLockOrderProcessStatus(processID);
            // Unlocking by process ID frees RF1 and RF3 and leaves RF2 with its owner.
            Assert.Equal("RF1:,RF2:other,RF3:", Scalar("SELECT string_agg(RefundId || ':' || ProcessLockUser, ',' ORDER BY RefundId) FROM KS2_OnlineRefund WHERE SortingOccupyTime IS NULL OR RefundId = 'RF2'"));
        }

        [Fact]
        public void GetAutoReturnOnlinRefundByRefundId_ReturnsAnUnprocessedRefundWithGoodsAndStore()
        {
            // RF1 is unprocessed with no store, RF2 has OperatorStatus 1, and RF3 names store ST9.
            Exec(@"UPDATE KS2_RetailOrder SET OnlineArea_ID = 'AREA1';
                   INSERT INTO KS2_OnlineRefund (RefundId, EOrderID, Barcode, Num, KSCustomer_ID, OperatorStatus, StoreID) VALUES
                       ('RF1', 'E1', 'B1', 2, 'SHOP01', 0, NULL), ('RF2', 'E1', 'B1', 1, 'SHOP01', 1, NULL), ('RF3', 'E1', 'B2', 1, 'SHOP01', NULL, 'ST9');");

            // The ID is trimmed before the lookup. Without a store of its own, RF1 takes the
            // order's OnlineArea_ID AREA1, plus the customer, platform, goods and size resolved
            // from barcode B1.
            DataRow row = _dal.GetAutoReturnOnlinRefundByRefundId(" RF1 ").Rows.Cast<DataRow>().Single();
            Assert.Equal("AREA1|C01|18|G1|M|2", $"{row["StoreID"]}|{row["Customer_ID"]}|{row["PlatformID"]}|{row["Goods_no"]}|{row["Size"]}|{row["OriginalNum"]}");
            Assert.Equal("ST9", _dal.GetAutoReturnOnlinRefundByRefundId("RF3").Rows[0]["StoreID"]);
            Assert.Empty(_dal.GetAutoReturnOnlinRefundByRefundId("RF2").Rows);
        }

        [Fact]
        public void GetStoreInfo_ReturnsTheStoreWithItsBoundStockRange()
        {
            // ST1 has two range rows, and only W01's row ends in 1, 1. ST2's only range row ends
            // in 1, 2.
            Exec(@"INSERT INTO KS2_StoreInfo VALUES ('SHOP01', 'ST1', 1), ('SHOP01', 'ST2', 0);
                   INSERT INTO KS2_StoreStockRange VALUES ('SHOP01', 'ST1', 'W02', 0, 1), ('SHOP01', 'ST1', 'W01', 1, 1), ('SHOP01', 'ST2', 'W03', 1, 2);");

            DataRow row = _dal.GetStoreInfo("SHOP01", "ST1").Rows.Cast<DataRow>().Single();
            // ST1 gets W01, ST2 gets no warehouse, and a channel without that store gets no row.
            Assert.Equal("1|W01", $"{row["IsHeadStore"]}|{row["Warehouse_No"]}");
            Assert.Equal(DBNull.Value, _dal.GetStoreInfo("SHOP01", "ST2").Rows.Cast<DataRow>().Single()["Warehouse_No"]);
            Assert.Empty(_dal.GetStoreInfo("JD01", "ST1").Rows);
        }

        [Fact]
        public void SaveOnlineRefundLog_AppliesOnlySuccessfulRows()
        {
            Exec(@"UPDATE KS2_RetailOrderGoods SET RefundApplyTime = '2026-01-01' WHERE AutoID = 2;
                   INSERT INTO KS2_OnlineRefund (RefundId, ExpressNo, Created) VALUES ('RF1', 'SF1', '2026-03-01'), ('RF2', '', '2026-03-02'), ('RF3', 'SF3', '2026-03-03');");
            DataTable log = Keys("RefundId", "RF1", "RF2", "RF3");
            log.Columns.Add("RenoticeID");
            log.Columns.Add("RetailOrderID");
            log.Columns.Add("AutoID", typeof(int));
            log.Columns.Add("Num", typeof(int));
            log.Columns.Add("Scuccess", typeof(bool));
            log.Rows[0].ItemArray = new object[] { "RF1", "N1", "R1", 1, 1, true };
            log.Rows[1].ItemArray = new object[] { "RF2", "N1", "R1", 2, 1, true };
            log.Rows[2].ItemArray = new object[] { "RF3", "N1", "R1", 1, 1, false };

            Assert.True(_dal.SaveOnlineRefundLog(log));

            Assert.Equal("1:1:2026-03-01,2:1:2026-01-01", Scalar("SELECT string_agg(AutoID || ':' || HasGoodsReturn || ':' || RefundApplyTime::date, ',' ORDER BY AutoID) FROM KS2_RetailOrderGoods"));
            // Successful refunds get OperatorStatus 1, and IsUpdateExpressNo 1 only when ExpressNo
            // is non-empty. RF3 is not flagged successful, so it is untouched and not logged.
            Assert.Equal("RF1:1:1,RF2:1:0,RF3:-:-", Scalar(@"SELECT string_agg(RefundId || ':' || COALESCE(OperatorStatus::text, '-') || ':' || COALESCE(IsUpdateExpressNo::text, '-'), ','
                ORDER BY RefundId) FROM KS2_OnlineRefund"));
            Assert.Equal("RF1,RF2", Scalar("SELECT string_agg(RefundId, ',' ORDER BY RefundId) FROM KS2_OnlineRefundLog"));
        }

        [Fact]
        public void FindRenoticeApplyByRefundID_FindsOpenApplicationsOfTheRefundsLine()
        {
            Exec("UPDATE KS2_RetailOrderGoods SET RefundID = 'RF1' WHERE AutoID = 1");

            DataSet ds = _dal.FindRenoticeApplyByRefundID("SHOP01", "RF1");

            DataRow row = ds.Tables["KS2_RenoticeApply"].Rows.Cast<DataRow>().Single();
            Assert.Equal("A1|R1|", $"{row["RenoticeApplyID"]}|{row["RetailOrderID"]}|{row["RevokeReason"]}");
            // No application is found for another channel, or once A1's Status is 1.
            Assert.Empty(_dal.FindRenoticeApplyByRefundID("JD01", "RF1").Tables[0].Rows);
            Exec("UPDATE KS2_RenoticeApply SET Status = 1");
            Assert.Empty(_dal.FindRenoticeApplyByRefundID("SHOP01", "RF1").Tables[0].Rows);
        }
    }
}
