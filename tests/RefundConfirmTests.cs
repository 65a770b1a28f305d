/*
 * Exercises the refund-confirmation methods of KS2_OnlineRefund against a real database. Each test
 * writes rows with Exec, calls one data-access method and reads the outcome back with Scalar
 * queries or from the returned tables. Conditions and Find build the filter DataSet that
 * FindRefundConfirm takes and reduce its result to sorted apply IDs, so assertions ignore row
 * order. The assertions expect rows beyond the ones inserted here, such as apply A1 on order R1
 * with external order E1.
 */
using System;
using System.Data;
using System.Linq;

using Torvoza.EIP.Business;
using Torvoza.Kingshop.NewDal;

using Xunit;

namespace KingshopDal.Tests
{
    public class RefundConfirmTests : DbTest
    {
        private readonly KS2_OnlineRefund _dal = new KS2_OnlineRefund();

        [Fact]
        public void UpdateConfirm_SetsTheExchangeAndOnlyAGivenReceipt()
        {
            Exec("INSERT INTO KS2_OnlineExchange (DisputeID) VALUES ('X1')");

            // The bool overload stores true as IsConfirm 2, as "2|ok" shows, and leaves PuReceipt
            // alone; DBNull rather than null means a receipt row exists with its status still
            // unset.
            Assert.True(_dal.UpdateConfirm("X1", true, "ok"));
            Assert.Equal("2|ok", Scalar("SELECT IsConfirm || '|' || ConfirmMsg FROM KS2_OnlineExchange"));
            Assert.Equal(DBNull.Value, Scalar("SELECT AgConfirmGoodsStatus FROM PuReceipt"));

            // The overload that takes a receipt "P1" stores the numeric status 1 and also stamps
            // AgConfirmGoodsStatus and AgConfirmGoodsTime on exactly one receipt.
            _dal.UpdateConfirm("X1", 1, "part", "P1");
            Assert.Equal("1|part", Scalar("SELECT IsConfirm || '|' || ConfirmMsg FROM KS2_OnlineExchange"));
            Assert.Equal(1L, Scalar("SELECT count(*) FROM PuReceipt WHERE AgConfirmGoodsStatus = 1 AND AgConfirmGoodsTime IS NOT NULL"));
        }

        /// <summary>
        /// Arguments must come in ID, Data pairs: Conditions("BuyerNo", "yer2") gives one filter
        /// row, and Conditions() gives an empty table, meaning no filters.
        /// </summary>
        private static DataSet Conditions(params string[] idAndData)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("ID");
            dt.Columns.Add("Data");
            for (int i = 0; i < idAndData.Length; i += 2) dt.Rows.Add(idAndData[i], idAndData[i + 1]);
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }

        private string[] Find(DataSet conditions, string userNo = "u1")
        {
            ResultDataSet result = _dal.FindRefundConfirm(conditions, userNo);
            return result.Result.Tables[0].Rows.Cast<DataRow>().Select(r => r["RenoticeApplyID"].ToString()).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void FindRefundConfirm_AppliesConditionsTablesMergedOrdersAndRights()
        {
            // User u1 gets rights on customer C01. R2 is merged into R1 and carries two applies,
            // A2 with status 0 and a posted line, and A3 with status 2, which never appears in any
            // result below.
            Exec(@"INSERT INTO UserRightCustomer VALUES ('u1', 'C01');
                   INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, KSCustomer_ID, PlatformID, MergeRetailOrderID, BuyerNo)
                       VALUES ('R2', 'E2', 'JD01', 2, 'R1', 'buyer2');
                   INSERT INTO KS2_RetailOrderGoods (AutoID, RetailOrderID, BarCode, EOrderGoodsID) VALUES (3, 'R2', 'B2', 'E2-1');
                   INSERT INTO KS2_RenoticeApply (RenoticeApplyID, RetailOrderID, Status, ApplyDate) VALUES
                       ('A2', 'R2', 0, '2026-04-01'), ('A3', 'R2', 2, '2026-04-01');
                   INSERT INTO KS2_RenoticeApplyGoods (RenoticeApplyID, AutoID, KSAutoID, Goods_No, Quantity, ReturnPrice, Posted) VALUES
                       ('A2', 1, 3, 'G2', 2, 10, 1), ('A3', 1, 3, 'G2', 1, 10, 0);");

            // A1 shows Selected false, the external IDs of both merged orders joined by a comma,
            // the apply date as yyyy-MM-dd and the stock as code/name.
            DataTable all = _dal.FindRefundConfirm(Conditions(), "u1").Result.Tables[0];
            DataRow a1 = all.Select("RenoticeApplyID = 'A1'").Single();
            Assert.Equal(false, a1["Selected"]);
            Assert.Equal("E1,E2", a1["EOrderID"]);
            Assert.Equal("2026-03-01", a1["RenoticeApplyDate"]);
            Assert.Equal("W01/Main", a1["ReturnStock"]);
            Assert.Equal("待收退货", a1["ReturnStatus"]);
            Assert.Equal(new[] { "A1", "A2" }, Find(Conditions()));
            // A user with no customer rights gets no rows.
            Assert.Empty(Find(Conditions(), "nobody"));

            // BuyerNo matches by substring, so "yer2" finds buyer2. CompletedStatus 1 keeps only
            // A2, and an empty RenoticeApplyEnd is ignored, leaving Begin 2026-03-15 to exclude A1
            // (dated 2026-03-01).
            Assert.Equal(new[] { "A2" }, Find(Conditions("BuyerNo", "yer2")));
            Assert.Equal(new[] { "A2" }, Find(Conditions("CompletedStatus", "1")));
            Assert.Equal(new[] { "A1" }, Find(Conditions("RenoticeApplyEnd", "2026-03-15")));
            Assert.Equal(new[] { "A2" }, Find(Conditions("RenoticeApplyBegin", "2026-03-15", "RenoticeApplyEnd", "")));
            // E2 matches A1 too, because A1's order lists the merged order's E2.
            Assert.Equal(new[] { "A1", "A2" }, Find(Conditions("EOrderID", "E2")));
            Assert.Equal(new[] { "A1" }, Find(Conditions("EOrderID", "E1")));

            // Extra filter tables are recognised by table name: dtKSCustomer_ID filters by channel
            // and Goods by goods number.
            DataSet byChannel = Conditions();
            byChannel.Tables.Add(Keys("KSCustomer_ID", "JD01"));
            byChannel.Tables[1].TableName = "dtKSCustomer_ID";
            Assert.Equal(new[] { "A2" }, Find(byChannel));
            DataSet byGoods = Conditions();
            byGoods.Tables.Add(Keys("Goods_No", "G1"));
            byGoods.Tables[1].TableName = "Goods";
            Assert.Equal(new[] { "A1" }, Find(byGoods));
        }

        [Fact]
        public void ModifyAndRefundConfirm_EditOnlyUnconfirmedLinesAndPostOnce()
        {
            Exec("INSERT INTO KS2_RenoticeApplyGoods (RenoticeApplyID, AutoID, KSAutoID, Remark, Posted) VALUES ('A1', 2, 2, 'kept', 1)");
            DataSet ds = new DataSet();
            DataTable edits = Keys("RenoticeApplyID", "A1", "A1");
            edits.Columns.Add("AutoID", typeof(int));
            edits.Columns.Add("Remark");
            // ItemArray values follow column order: RenoticeApplyID, AutoID, Remark.
            edits.Rows[0].ItemArray = new object[] { "A1", 1, "new" };
            edits.Rows[1].ItemArray = new object[] { "A1", 2, "lost" };
            ds.Tables.Add(edits);

            Assert.NotNull(_dal.Modify(ds, "u1"));
            Assert.Equal("new|u1,kept|", Scalar("SELECT string_agg(Remark || '|' || COALESCE(ModifyUser, ''), ',' ORDER BY AutoID) FROM KS2_RenoticeApplyGoods"));

            Assert.Equal(1, _dal.RefundConfirm("A1", "1", "u2"));
            object postedTime = Scalar("SELECT PostedTime FROM KS2_RenoticeApplyGoods WHERE AutoID = 1 AND Posted = 1 AND PostUser = 'u2'");
            Assert.IsType<DateTime>(postedTime);
            // A repeat call by u3 still returns 1 but keeps u2 as PostUser and the first
            // PostedTime, so a line is posted only once.
            Assert.Equal(1, _dal.RefundConfirm("A1", "1", "u3"));
            Assert.Equal(postedTime, Scalar("SELECT PostedTime FROM KS2_RenoticeApplyGoods WHERE AutoID = 1 AND PostUser = 'u2'"));
        }
    }
}
