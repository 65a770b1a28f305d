/*
 * Integration tests for the JIT return batch jobs of KS2_OnlineRefund: building return notices
 * from batch lines, listing send warehouses and saving downloaded batches. The constructor adds
 * two platform 9 channels to the DbTest seed, along with batches RS1 and RS2 holding lines g1 to
 * g5, cooperation numbers for PO1 and PO2, and a price of 200 for G1 at C01. Results are read back
 * as single ordered strings built in SQL, so each expectation is one string compare.
 */
using System;
using System.Data;
using System.Linq;

using Torvoza.Kingshop.NewDal;

using Xunit;

namespace KingshopDal.Tests
{
    public class JitRenoticeTests : DbTest
    {
        private readonly KS2_OnlineRefund _dal = new KS2_OnlineRefund();

        /// <summary>
        /// Batch RS1 of VIP01: PO1 with G1 2 x M at 100 and 1 x L at 130, PO2 with one G1 M at 90,
        /// PO3 with no cooperation number. Batch RS2 of VIP02, a channel with no return warehouse.
        /// </summary>
        public JitRenoticeTests()
        {
            Exec(@"INSERT INTO KS2_Customer VALUES ('VIP01', 'C01', 9, 'W01'), ('VIP02', 'C01', 9, NULL);
                   INSERT INTO KS2_JItReturnInfo (KSCustomer_ID, ReturnSn) VALUES ('VIP01', 'RS1'), ('VIP02', 'RS2');
                   INSERT INTO KS2_JItReturnInfoGoods (AutoID, ReturnSn, VipPoOrderID, Goods_no, ColorID, Long, Size, Quantity, UnitPrice, NotTaxPrice) VALUES
                       ('g1', 'RS1', 'PO1', 'G1', '01', 'L', 'M', 2, 100, 80), ('g2', 'RS1', 'PO1', 'G1', '01', 'L', 'L', 1, 130, 100),
                       ('g3', 'RS1', 'PO2', 'G1', '01', 'L', 'M', 1, 90, 70), ('g4', 'RS1', 'PO3', 'G1', '01', 'L', 'M', 1, 90, 70),
                       ('g5', 'RS2', 'PO1', 'G1', '01', 'L', 'M', 1, 90, 70);
                   INSERT INTO VipPoCooperation VALUES ('VIP01', 'PO1', 'CO1'), ('VIP01', 'PO2', 'CO2');
                   INSERT INTO vGoodsDpPrice VALUES ('G1', 'C01', 200);");
        }

        /// <summary>
        /// Concatenates each notice with its goods and size detail, ordered by notice ID, with the
        /// price rounded to 2 places, the discount to 4 and sizes written as S1/S2/S3. string_agg
        /// over no rows gives null, so this returns null when there is no notice.
        /// </summary>
        private static string Notices()
        {
            return (string)Scalar(@"SELECT string_agg(N.RenoticeID || ':' || N.Manual_ID || ':' || N.Warehouse_No || ':' || N.Posted || ':' || N.Esti_Date
                                    || ':' || G.RenoticeGoodsID || ':' || G.Quantity || ':' || round(G.UnitPrice, 2) || ':' || round(G.Discount, 4)
                                    || ':' || D.S1 || '/' || D.S2 || '/' || D.S3, ',' ORDER BY N.RenoticeID)
                                    FROM Renotice N JOIN RenoticeGoods G ON G.RenoticeID = N.RenoticeID JOIN RenoticeDetail D ON D.RenoticeGoodsID = G.RenoticeGoodsID");
        }

        [Fact]
        public void CreateRenotice_MakesOneNoticePerMatchedPoAndMarksTheBatchLines()
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");

            string error = _dal.CreateRenotice("VIP01");

            // The returned text lists VIP02 and a newline. That channel has no return warehouse,
            // so its batch RS2 gets no notice even though VIP01 was passed.
            Assert.Equal("VIP02" + Environment.NewLine, error);
            // PO1 gives T000001 with 3 pieces at (2 x 100 + 130) / 3 = 110, a discount of 110 /
            // 200 = 0.55, and M and L split as 2/1/0. PO2 gives T000002 at 90 with a discount of
            // 90 / 200 = 0.45. Manual_ID holds the PO number.
            Assert.Equal($"T000001:PO1:W01:1:{today}:T00000100001:3:110.00:0.5500:2/1/0,T000002:PO2:W01:1:{today}:T00000200001:1:90.00:0.4500:1/0/0", Notices());
            // The rate is the untaxed total over the taxed total: (2 x 80 + 100) / 330 = 260 /
            // 330, rounded to 0.7879.
            Assert.Equal(0.7879m, Scalar("SELECT round(TaxRate, 4) FROM RenoticeGoods WHERE RenoticeID = 'T000001'"));
            // g4 (PO3, no cooperation number) and g5 (channel VIP02) keep no notice ID.
            Assert.Equal("g1:T000001,g2:T000001,g3:T000002,g4:,g5:", Scalar("SELECT string_agg(AutoID || ':' || COALESCE(RenoticeID, ''), ',' ORDER BY AutoID) FROM KS2_JItReturnInfoGoods"));
            Assert.Equal("channelRenotice:T000001,channelRenotice:T000002", Scalar("SELECT string_agg(TaskName || ':' || BillID, ',' ORDER BY BillID) FROM CentralTask"));
            // RS1 stays unfinished while g4 is open. Once PO3 gets a cooperation number, a second
            // run covers g4 and sets RenoticeStatus to 1.
            Assert.Equal(0, Scalar("SELECT COALESCE(RenoticeStatus, 0) FROM KS2_JItReturnInfo WHERE ReturnSn = 'RS1'"));

            Exec("INSERT INTO VipPoCooperation VALUES ('VIP01', 'PO3', 'CO3')");
            _dal.CreateRenotice("VIP01");
            Assert.Equal(1, Scalar("SELECT RenoticeStatus FROM KS2_JItReturnInfo WHERE ReturnSn = 'RS1'"));
        }

        [Fact]
        public void CreateRenotice_WithoutSplitByPoPutsMatchedPosOnOneNoticeAndUsesAdjustedPrices()
        {
            // Turns on KS2_JITCreateRenoticeNoSplitByVipPO and the channel option
            // KS2_JITIsUsePrice, and gives G1 an adjusted price of 105.
            Exec(@"UPDATE SysOptions SET OptionValue = '1' WHERE OptionKey = 'KS2_JITCreateRenoticeNoSplitByVipPO';
                   INSERT INTO KS2_CustomerOptions VALUES ('VIP01', 'KS2_JITIsUsePrice', 'true');
                   INSERT INTO BatchPriceAdjust VALUES ('C01', 'G1', 105);");

            _dal.CreateRenotice("VIP01");

            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // All matched POs of RS1 share one notice whose Manual_ID is the batch number. g1 (2
            // M), g2 (1 L) and g3 (1 M) make 4 pieces split as 3/1/0, priced at the adjusted 105.
            Assert.Equal($"T000001:RS1:W01:1:{today}:T00000100001:4:105.00:1.0000:3/1/0", Notices());
            Assert.Equal("g1:T000001,g2:T000001,g3:T000001,g4:,g5:", Scalar("SELECT string_agg(AutoID || ':' || COALESCE(RenoticeID, ''), ',' ORDER BY AutoID) FROM KS2_JItReturnInfoGoods"));
        }

        [Fact]
        public void GetAllSendWareHouse_ListsEachNonBlankCodeOnce()
        {
            Exec("INSERT INTO WPH_VipShopWarehouse VALUES ('WH1', 'S1'), ('WH2', 'S1'), ('WH3', ''), ('WH4', NULL)");

            DataTable dt = _dal.GetAllSendWareHouse();

            // The two S1 rows collapse to one, and the blank and NULL codes of WH3 and WH4 are
            // dropped.
            Assert.Equal("sendDelivery", dt.TableName);
            Assert.Equal(new[] { "S1" }, dt.Rows.Cast<DataRow>().Select(r => r["SendWareCode"].ToString()).ToArray());
        }

        [Fact]
        public void SaveJitRefundOrder_SavesNewCompleteBatchesAndReportsTheRejectedBarcodes()
        {
            // RS1 already exists in the database, while RS3 and RS4 are new.
            DataSet ds = _dal.GetJITOnlinRefundEmpty();
            foreach (string sn in new[] { "RS1", "RS3", "RS4" })
            {
                ds.Tables["JItReturnInfo"].Rows.Add(ds.Tables["JItReturnInfo"].NewRow().ItemArray);
                DataRow header = ds.Tables["JItReturnInfo"].Rows[ds.Tables["JItReturnInfo"].Rows.Count - 1];
                header["ReturnSn"] = sn;
                header["KSCustomer_ID"] = "VIP01";
                header["VendorID"] = "V" + sn;
            }
            DataTable goods = ds.Tables["JItReturnInfoGoods"];
            // RS3's two lines are complete. RS4 mixes a good line with one that has barcode BX and
            // an empty Goods_no.
            foreach (object[] line in new[] { new object[] { "RS1", "B1", "G1" }, new object[] { "RS3", "B1", "G1" }, new object[] { "RS3", "B2", "G1" },
                                              new object[] { "RS4", "B1", "G1" }, new object[] { "RS4", "BX", "" } })
            {
                DataRow row = goods.NewRow();
                row["ReturnSn"] = line[0];
                row["BarCode"] = line[1];
                row["Goods_no"] = line[2];
                row["ColorID"] = "01";
                row["Long"] = "L";
                row["Size"] = "M";
                row["Quantity"] = 1;
                goods.Rows.Add(row);
            }

            // The save raises a plain Exception whose message names RS4 and BX but not RS3.
            Exception ex = Assert.Throws<Exception>(() => _dal.SaveJitRefundOrder(ds));

            Assert.Contains("RS4", ex.Message);
            Assert.Contains("BX", ex.Message);
            Assert.DoesNotContain("RS3", ex.Message);
            // RS1 keeps its four seeded lines and no VendorID, so an existing batch is not
            // overwritten. RS3 is stored with VendorID VRS3 and two lines with distinct AutoIDs,
            // even though the input gave none, and RS4 is absent.
            Assert.Equal("RS1::4,RS2::1,RS3:VRS3:2", Scalar(@"SELECT string_agg(ReturnSn || ':' || COALESCE(VendorID, '') || ':'
                || (SELECT count(*) FROM KS2_JItReturnInfoGoods G WHERE G.ReturnSn = H.ReturnSn), ',' ORDER BY ReturnSn) FROM KS2_JItReturnInfo H"));
            Assert.Equal(2L, Scalar("SELECT count(DISTINCT AutoID) FROM KS2_JItReturnInfoGoods WHERE ReturnSn = 'RS3'"));
        }
    }
}
