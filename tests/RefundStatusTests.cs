/*
 * Tests how KS2_OnlineRefund writes platform refund data onto order goods lines, and checks the
 * empty table layouts it hands out. Refunds fills the empty refund layout with rows, and Lines
 * flattens every KS2_RetailOrderGoods row into "AutoID:RefundID:RefundStatus:HasGoodsReturn",
 * using "-" or -1 for nulls, so one string comparison checks all lines. Status mappings are put
 * into KS2_OrderGoodsRefundStatusAdd for a platform before each call.
 */
using System;
using System.Data;
using System.Linq;

using Torvoza.Kingshop.NewDal;

using Xunit;

namespace KingshopDal.Tests
{
    public class RefundStatusTests : DbTest
    {
        private readonly KS2_OnlineRefund _dal = new KS2_OnlineRefund();

        [Fact]
        public void EmptyLayouts_AreNamedAsTheSaveMethodsReadThem()
        {
            // Both layouts must carry the column names that the save methods read; the JIT set has
            // exactly these two tables, in this order.
            DataTable refund = _dal.GetOnlinRefundEmpty();
            Assert.Empty(refund.Rows);
            Assert.True(refund.Columns.Contains("BuyerOpenId") && refund.Columns.Contains("HasGoodReturn"));

            DataSet jit = _dal.GetJITOnlinRefundEmpty();
            Assert.Equal(new[] { "JItReturnInfo", "JItReturnInfoGoods" }, jit.Tables.Cast<DataTable>().Select(t => t.TableName).ToArray());
            Assert.True(jit.Tables["JItReturnInfo"].Columns.Contains("TotalSkus"));
            Assert.True(jit.Tables["JItReturnInfoGoods"].Columns.Contains("NotTaxPrice"));
        }

        private DataTable Refunds(params object[][] rows)
        {
            DataTable dt = _dal.GetOnlinRefundEmpty();
            foreach (object[] r in rows)
            {
                DataRow row = dt.NewRow();
                row["RefundId"] = r[0];
                row["EOrderID"] = r[1];
                row["EOrderGoodsID"] = r[2];
                row["Status"] = r[3];
                row["HasGoodReturn"] = r[4];
                // Fee and created date are fixed because the assertions only compare status
                // fields.
                row["RefundFee"] = 10m;
                row["Created"] = new DateTime(2026, 3, 1);
                dt.Rows.Add(row);
            }
            return dt;
        }

        private static string Lines()
        {
            return (string)Scalar("SELECT string_agg(AutoID || ':' || COALESCE(RefundID, '-') || ':' || COALESCE(RefundStatus, '-') || ':' || COALESCE(HasGoodsReturn, -1), ',' ORDER BY AutoID) FROM KS2_RetailOrderGoods");
        }

        [Fact]
        public void UpateRefundStatus_MapsStatusesAndUpdatesOnlyPlatforms18And34()
        {
            Exec(@"INSERT INTO KS2_OrderGoodsRefundStatusAdd VALUES (18, 'SUCCESS', 'done'), (18, 'WAIT_SELLER_AGREE', 'wait');
                   UPDATE KS2_RetailOrderGoods SET HasGoodsReturn = 1 WHERE AutoID = 1;
                   INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, PlatformID) VALUES ('R2', 'E2', 2);
                   INSERT INTO KS2_RetailOrderGoods (AutoID, RetailOrderID, EOrderGoodsID) VALUES (3, 'R2', 'E2-1');");

            _dal.UpateRefundStatus(Refunds(new object[] { "RF1", "E1", "E1-1", "DONE", 0 }, new object[] { "RF2", "E1", "E1-2", "wait", 1 },
                                           new object[] { "RF3", "E2", "E2-1", DBNull.Value, 1 }), 18);
            Assert.Equal("1:RF1:SUCCESS:1,2:RF2:WAIT_SELLER_AGREE:1,3:-:-:-1", Lines());

            // One unmapped status, "odd", fails the whole batch: the exception names it, and even
            // the mappable RF9 row is not written.
            DataTable unmapped = Refunds(new object[] { "RF9", "E1", "E1-1", "done", 0 }, new object[] { "RF8", "E1", "E1-2", "odd", 0 });
            ArgumentException ex = Assert.Throws<ArgumentException>(() => _dal.UpateRefundStatus(unmapped, 18));
            Assert.Contains("odd", ex.Message);
            Assert.Equal("1:RF1:SUCCESS:1,2:RF2:WAIT_SELLER_AGREE:1,3:-:-:-1", Lines());
        }

        [Fact]
        public void UpateRefundStatusBySubOrderID_Platform40ByGoodsReturnedAndOthersMapped()
        {
            // All existing orders move to platform 40, while the new R2 stays on platform 2.
            Exec(@"UPDATE KS2_RetailOrder SET PlatformID = 40;
                   INSERT INTO KS2_RetailOrder (RetailOrderID, EOrderID, PlatformID) VALUES ('R2', 'E2', 2);
                   INSERT INTO KS2_RetailOrderGoods (AutoID, RetailOrderID, EOrderGoodsID) VALUES (3, 'R2', 'E2-1');
                   INSERT INTO KS2_OrderGoodsRefundStatusAdd VALUES (2, 'CLOSED', 'shut');");

            // For platform 40 the incoming status is ignored: a goods return gives
            // WAIT_SELLER_CONFIRM_GOODS, and none gives SUCCESS with HasGoodsReturn left null.
            // R2's line is not touched.
            _dal.UpateRefundStatusBySubOrderID(Refunds(new object[] { "RF1", "E1", "E1-1", "any", 1 }, new object[] { "RF2", "E1", "E1-2", "any", 0 },
                                                       new object[] { "RF3", "E2", "E2-1", "any", 1 }), 40);
            Assert.Equal("1:RF1:WAIT_SELLER_CONFIRM_GOODS:1,2:RF2:SUCCESS:-1,3:-:-:-1", Lines());

            // On platform 2, "shut" maps to CLOSED; RF4 points at unknown order E9 and is skipped
            // without error.
            _dal.UpateRefundStatusBySubOrderID(Refunds(new object[] { "RF3", "E2", "E2-1", "shut", 0 }, new object[] { "RF4", "E9", "E9-1", DBNull.Value, 0 }), 2);
            Assert.Equal("1:RF1:WAIT_SELLER_CONFIRM_GOODS:1,2:RF2:SUCCESS:-1,3:RF3:CLOSED:-1", Lines());
        }
    }
}
