using System;
using System.Collections.Generic;

using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

using Microsoft.Practices.EnterpriseLibrary.Data;

using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.DataTableEx;
using Torvoza.EIP.Business;

using Torvoza.Kingshop.Entity;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// Keeps two fields between calls: an options reader for GetModifyPrice and the status mapping
    /// list that each refund-status update call replaces, so
    /// ConvertGoodsRefundStatusIDOtherPlatFormID always maps against the platform loaded by the
    /// most recent update call on this instance.
    /// </summary>
    public class KS2_OnlineRefund
    {
        /// <summary>
        /// Reads per-channel options; GetModifyPrice asks it whether KS2_JITIsUsePrice is on for
        /// the channel and returns null without touching the database when it is not.
        /// </summary>
        private readonly KS2_OptionsProcess _dalKS2_OptionsProcess = new KS2_OptionsProcess();
        /// <summary>
        /// Null until UpateRefundStatus or UpateRefundStatusBySubOrderID assigns it;
        /// ConvertGoodsRefundStatusIDOtherPlatFormID calls Find on it, so calling the converter
        /// first throws a NullReferenceException.
        /// </summary>
        private List<KS_OrderGoodsRefundStatusEx> _ks_GoodsRefundStatusExListOtherPlatformID;

        #region KS2_Reconciliation对账获取线上退货订单

        /// <summary>
        /// 获取线上退货订单
        /// </summary>
        /// <param name="dtPuReceipt"></param>
        /// <returns></returns>
        public DataSet GetRefundData(DataTable dtPuReceipt)
        {
            // Returns up to four named tables for the receipts listed in dtPuReceipt, which must
            // have a PureceiptID column: KS2_RetailOrder and KS2_RetailOrderGoods always, and
            // KS2_OnlineRefund and KS2_OnlineExchange only when the input also has a RetailOrderID
            // column. All queries share one open connection so the temp tables created along the
            // way stay visible to the later queries.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            DataSet ds = new DataSet();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    //虚拟表
                    string tbPureceiptInfo = DatabaseService.DataTableToSqlTmpTable(db, conn, dtPuReceipt);
                    // Every later query probes the staged receipts by PureceiptID through EXISTS
                    // or a join, hence the index; sb is handed to CreateIndex, which is why the
                    // builder is cleared before the next query is assembled.
                    Tool.CreateIndex(db, conn, sb, tbPureceiptInfo, "PureceiptID");
                    //退款前订单
                    sb.Clear();
                    // One row per receipt that reaches an order through receipt, notice, return
                    // application and retail order; these are all inner joins, so a receipt
                    // without a linked application is absent and the table can have fewer rows
                    // than the input.
                    sb.AppendLine(" SELECT PUT.PureceiptID,REE.RenoticeID,KSR.RetailOrderID,KSR.EOrderID,KSR.KSCustomer_ID,KSR.PlatformID,KSR.OrderType");
                    sb.AppendLine(" FROM PuReceipt PUT");
                    sb.AppendLine(" INNER JOIN Renotice REE on PUT.RenoticeID=REE.RenoticeID");
                    // 线上退单对退货通知单：一对一关系
                    sb.AppendLine(" INNER JOIN KS2_RenoticeApply APP on REE.RenoticeID=APP.RenoticeID");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder KSR on KSR.RetailOrderID=APP.RetailOrderID");
                    sb.AppendLine(" Where 1=1");
                    // The temp table name is bracketed because it is spliced into the text; the
                    // EXISTS keeps the query from returning receipts outside the staged list.
                    sb.AppendLine(" And Exists(SELECT 1 FROM [" + tbPureceiptInfo + "] CA WHERE CA.PureceiptID=PUT.PureceiptID)");

                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        // Copy is needed because a DataTable can belong to only one DataSet;
                        // adding the table that ExecuteDataSet already placed in its own DataSet
                        // would throw, so a detached copy is renamed and added to ds.
                        DataTable dt_RetailOrder = db.ExecuteDataSet(command).Tables[0].Copy();
                        dt_RetailOrder.TableName = "KS2_RetailOrder";
                        ds.Tables.Add(dt_RetailOrder);
                    }
                    //获取入库商品数据
                    string tbWareHouse = DatabaseService.NewTempTableName();
                    string tbFromSizeInfo = DatabaseService.NewTempTableName();
                    sb.Clear();
                    // One row per received goods, color and length with the size columns that
                    // Commons.GetListSizeString lists, plus the channel and receipt so the later
                    // steps can join back to them.
                    sb.AppendLine("SELECT x.KSCustomer_ID, a.PureceiptID, b.Goods_No, c.ColorID, c.Long, " + Commons.GetListSizeString(0, "c.", false));
                    sb.AppendLine("    INTO " + tbWareHouse);
                    sb.AppendLine("    FROM " + tbPureceiptInfo + " a");
                    sb.AppendLine("        INNER JOIN PuReceipt pu ON a.PureceiptID = pu.PureceiptID");
                    // The received goods are tied to the channel through the receipt's own
                    // RetailOrderID, not through the return application used by the first query.
                    sb.AppendLine("         INNER JOIN KS2_RetailOrder x on pu.RetailOrderID = x.RetailOrderID");
                    sb.AppendLine("         INNER JOIN PuReceiptSSGoods b ON a.PureceiptID = b.PureceiptID");
                    sb.AppendLine("         INNER JOIN PuReceiptSSDetail c ON b.PuReceiptSSGoodsID = c.PuReceiptSSGoodsID");
                    sb.AppendLine("     WHERE 1 = 1");

                    sb.AppendLine("");
                    // The procedure runs in the same batch right after the SELECT INTO, so its row
                    // table already exists when it is read; it writes tbFromSizeInfo, which the
                    // next query consumes.
                    sb.AppendLine("EXEC p_GetColDataFromSize @RowTable = '" + tbWareHouse + "', @ColTable = '" + tbFromSizeInfo + "' ");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.ExecuteNonQuery();
                    }
                    string tbReceivedBarcode = DatabaseService.NewTempTableName();
                    sb.Clear();
                    // Turns each received size row into a barcode and the channel's WebBarcodeNum;
                    // both joins are inner, so a size with no BarCode row, or a barcode the
                    // channel has no KS2_OnlineGoods record for, gives no row.
                    sb.AppendLine("SELECT a.PureceiptID, bc.BarCode, og.WebBarcodeNum, a.Quantity ActualQuantity");
                    sb.AppendLine("    INTO " + tbReceivedBarcode);
                    sb.AppendLine("    FROM " + tbFromSizeInfo + " a");
                    sb.AppendLine("         INNER JOIN BarCode bc ON a.Goods_no = bc.Goods_no AND a.ColorID = bc.ColorID AND a.long = bc.Long AND a.Size = bc.Size");
                    sb.AppendLine("         INNER JOIN KS2_OnlineGoods og ON a.KSCustomer_ID = og.KSCustomer_ID AND og.Barcode = bc.BarCode");
                    sb.AppendLine("     WHERE 1 = 1");

                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.ExecuteNonQuery();
                    }
                    //退款前订单商品信息
                    sb.Clear();
                    // One row per return-application line, carrying the order line's sub-order ID,
                    // barcode and web name with the applied quantity, plus the received
                    // WebBarcodeNum and actual quantity for the same receipt and barcode.
                    sb.AppendLine(" SELECT PUT.PureceiptID,REE.RenoticeID,KSR.RetailOrderID,KSR.EOrderID,KSR.KSCustomer_ID,PUT.Remark");
                    sb.AppendLine(" ,KSRG.AutoID KSAutoID,APPG.AutoID AppAutoID,KSRG.BarCode,KSRG.EOrderGoodsID,KSRG.WebGoodsName,APPG.Quantity");
                    // The receipt's express number and carrier name win unless they are NULL or
                    // empty, in which case the order line's values are used.
                    sb.AppendLine(" ,case when ISNULL(PUT.ReturnExpressNo,'')='' then KSRG.ReturnExpressNo else PUT.ReturnExpressNo end ReturnExpressNo");
                    sb.AppendLine(" ,case when ISNULL(PUT.ReturnLogisticsName,'')='' then KSRG.ReturnLogisticsName else PUT.ReturnLogisticsName end ReturnLogisticsName");
                    // Scalar subqueries must yield at most one row, and tbReceivedBarcode may hold
                    // several rows for one receipt and barcode, so TOP 1 is used; with no ORDER
                    // BY, which of those rows supplies the value is not fixed. Lines with no
                    // received match get NULL.
                    sb.AppendLine(" ,(SELECT TOP 1 pr.WebBarcodeNum FROM " + tbReceivedBarcode + " pr WHERE PUT.PureceiptID = pr.PureceiptID AND APPG.BarCode = pr.BarCode ) WebBarcodeNum");
                    sb.AppendLine(",(SELECT TOP 1 pr.ActualQuantity FROM " + tbReceivedBarcode + " pr WHERE PUT.PureceiptID = pr.PureceiptID AND APPG.BarCode = pr.BarCode ) ActualQuantity");
                    sb.AppendLine(" FROM PuReceipt PUT");
                    sb.AppendLine(" INNER JOIN Renotice REE on PUT.RenoticeID=REE.RenoticeID");
                    // 线上退单对退货通知单：一对一关系
                    sb.AppendLine(" INNER JOIN KS2_RenoticeApply APP on REE.RenoticeID=APP.RenoticeID");
                    sb.AppendLine(" INNER JOIN KS2_RenoticeApplyGoods APPG on APP.RenoticeApplyID=APPG.RenoticeApplyID");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder KSR on KSR.RetailOrderID=APP.RetailOrderID");
                    // APPG.KSAutoID points the application line at the exact order line, so each
                    // output row is one applied order line, not every line of the order.
                    sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods KSRG on KSR.RetailOrderID=KSRG.RetailOrderID AND APPG.KSAutoID=KSRG.AutoID");
                    sb.AppendLine(" Where 1=1");
                    sb.AppendLine(" And Exists(SELECT 1 FROM [" + tbPureceiptInfo + "] CA WHERE CA.PureceiptID=PUT.PureceiptID)");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        DataTable dt_RetailOrderGoods = db.ExecuteDataSet(command).Tables[0].Copy();
                        dt_RetailOrderGoods.TableName = "KS2_RetailOrderGoods";
                        ds.Tables.Add(dt_RetailOrderGoods);
                    }
                    //是JOSN才显示线上的退款信息
                    if (dtPuReceipt.Columns.Contains("RetailOrderID"))
                    {
                        //退款单信息
                        sb.Clear();
                        sb.AppendLine("");
                        sb.AppendLine(" SELECT KSOR.* ");
                        sb.AppendLine(" FROM PuReceipt PUT");
                        sb.AppendLine(" INNER JOIN Renotice REE on PUT.RenoticeID=REE.RenoticeID");
                        // 线上退单对退货通知单：一对一关系
                        sb.AppendLine(" INNER JOIN KS2_RenoticeApply APP on REE.RenoticeID=APP.RenoticeID");
                        sb.AppendLine(" INNER JOIN KS2_RenoticeApplyGoods APPG on APP.RenoticeApplyID=APPG.RenoticeApplyID");
                        sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods KSRG on APP.RetailOrderID=KSRG.RetailOrderID AND APPG.KSAutoID=KSRG.AutoID");
                        // Refunds attach to order lines by sub-order ID; several refunds on one
                        // sub-order give several rows.
                        sb.AppendLine(" INNER JOIN KS2_OnlineRefund KSOR ON KSOR.EOrderGoodsID=KSRG.EOrderGoodsID");
                        sb.AppendLine(" INNER JOIN KS2_Customer KC ON KSOR.KSCustomer_ID = KC.KSCustomer_ID");
                        // The LEFT JOIN maps the platform's raw status to a unified StatusID when
                        // a mapping row exists; when none exists C.StatusID is NULL, ISNULL turns
                        // it into an empty string and the mapped-status filter passes, leaving
                        // only the raw-status test.
                        sb.AppendLine(" LEFT JOIN KS2_OrderGoodsRefundStatusAdd C ON KC.PlatformID = C.PlatformID AND KSOR.[Status] = C.MappingID");
                        sb.AppendLine(" Where 1=1");
                        // Refunds whose raw or mapped status is CLOSED or SUCCESS are dropped, so
                        // only refunds still in progress are returned.
                        sb.AppendLine(" AND ISNULL(KSOR.[Status],'')<>'CLOSED' AND ISNULL(KSOR.[Status],'')<>'SUCCESS'");
                        sb.AppendLine(" AND ISNULL(C.StatusID,'')<>'CLOSED' AND ISNULL(C.StatusID,'')<>'SUCCESS'");
                        sb.AppendLine(" And Exists(SELECT 1 FROM [" + tbPureceiptInfo + "] CA WHERE CA.PureceiptID=PUT.PureceiptID)");
                        using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                        {
                            command.Connection = conn;
                            DataTable dt_RetailOrder = db.ExecuteDataSet(command).Tables[0].Copy();
                            dt_RetailOrder.TableName = "KS2_OnlineRefund";
                            ds.Tables.Add(dt_RetailOrder);
                        }
                        //换货单信息
                        sb.Clear();
                        sb.AppendLine("");
                        sb.AppendLine(" SELECT KSOR.* ");
                        sb.AppendLine(" FROM PuReceipt PUT");
                        sb.AppendLine(" INNER JOIN Renotice REE on PUT.RenoticeID=REE.RenoticeID");
                        // 线上退单对退货通知单：一对一关系
                        sb.AppendLine(" INNER JOIN KS2_RenoticeApply APP on REE.RenoticeID=APP.RenoticeID");
                        sb.AppendLine(" INNER JOIN KS2_RenoticeApplyGoods APPG on APP.RenoticeApplyID=APPG.RenoticeApplyID");
                        sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods KSRG on APP.RetailOrderID=KSRG.RetailOrderID AND APPG.KSAutoID=KSRG.AutoID");
                        // Exchanges are linked through BizOrderID, which holds the sub-order ID of
                        // the exchanged line.
                        sb.AppendLine(" INNER JOIN KS2_OnlineExchange KSOR ON KSOR.BizOrderID=KSRG.EOrderGoodsID");
                        sb.AppendLine(" INNER JOIN KS2_Customer KC ON KSOR.KSCustomer_ID = KC.KSCustomer_ID");
                        sb.AppendLine(" LEFT JOIN KS2_ExchangeOrderStatusAdd C ON KC.PlatformID = C.PlatformID AND KSOR.[Status] = C.MappingID");
                        sb.AppendLine(" Where 1=1");
                        sb.AppendLine(" AND ISNULL(KSOR.[Status],'')<>'CLOSED' AND ISNULL(KSOR.[Status],'')<>'SUCCESS'");
                        // The exchange status mapping holds numbers, so unmapped rows become 0 and
                        // pass, while mapped values 8 and 9 are excluded along with raw CLOSED and
                        // SUCCESS.
                        sb.AppendLine(" AND ISNULL(C.StatusID,0) <> 8 AND ISNULL(C.StatusID,0) <> 9 ");
                        sb.AppendLine(" And Exists(SELECT 1 FROM [" + tbPureceiptInfo + "] CA WHERE CA.PureceiptID=PUT.PureceiptID)");
                        using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                        {
                            command.Connection = conn;
                            DataTable dt_RetailOrder = db.ExecuteDataSet(command).Tables[0].Copy();
                            dt_RetailOrder.TableName = "KS2_OnlineExchange";
                            ds.Tables.Add(dt_RetailOrder);
                        }
                    }
                    // Returning inside the using block disposes the connection on the way out,
                    // which also drops the session's temp tables.
                    return ds;
                }
            }
            catch (Exception ex)
            {
                // sb holds whichever query was being built or run when the failure happened, so
                // the log records that statement with the exception before it is rethrown.
                Log.Instance.SaveLog("KS2_OnlineRefund(GetRefundData)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取线上退货订单2（多维度金绅达不用通知单业务使用）
        /// </summary>
        /// <param name="dtPuReceipt"></param>
        /// <returns></returns>
        public DataSet GetRefundData2(DataTable dtPuReceipt)
        {
            // Builds the same four tables as GetRefundData, but keyed on RenoticeApplyID and only
            // for applications that have no return notice yet; received quantities come from
            // vn_Check records linked through KS2_RenoticeApply.CheckID instead of from receipts.
            // The input must carry a RenoticeApplyID column, and all four tables are always
            // returned.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            DataSet ds = new DataSet();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    //虚拟表
                    string tbPureceiptInfo = DatabaseService.DataTableToSqlTmpTable(db, conn, dtPuReceipt);
                    //退款前订单
                    sb.Clear();
                    // RenoticeApplyID is returned so the caller can match each order to the
                    // application it was staged under.
                    sb.AppendLine(" SELECT KSR.RetailOrderID,KSR.EOrderID,KSR.KSCustomer_ID,KSR.PlatformID,APP.RenoticeApplyID");
                    sb.AppendLine(" FROM KS2_RetailOrder KSR");
                    sb.AppendLine(" INNER JOIN KS2_RenoticeApply APP on KSR.RetailOrderID=APP.RetailOrderID");
                    // Applications already tied to a notice, meaning RenoticeID is neither NULL
                    // nor empty, are left to GetRenoticeID-based processing and excluded here.
                    sb.AppendLine(" Where 1=1 AND ISNULL(APP.RenoticeID,'') = '' ");
                    sb.AppendLine(" And Exists(SELECT 1 FROM [" + tbPureceiptInfo + "] CA WHERE CA.RenoticeApplyID=APP.RenoticeApplyID)");

                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        DataTable dt_RetailOrder = db.ExecuteDataSet(command).Tables[0].Copy();
                        dt_RetailOrder.TableName = "KS2_RetailOrder";
                        ds.Tables.Add(dt_RetailOrder);
                    }
                    //获取入库商品数据
                    string tbWareHouse = DatabaseService.NewTempTableName();
                    string tbFromSizeInfo = DatabaseService.NewTempTableName();
                    sb.Clear();
                    // RenoticeApplyID and CheckID are carried into the row table; the barcode
                    // query reads both back from the procedure's output, which is how received
                    // quantities stay tied to their application and check.
                    sb.AppendLine("SELECT ra.RenoticeApplyID, x.KSCustomer_ID, a.CheckID, b.Goods_No, c.ColorID, c.Long, " + Commons.GetListSizeString(0, "c.", false));
                    sb.AppendLine("    INTO " + tbWareHouse);
                    sb.AppendLine("     FROM vn_Check a");
                    sb.AppendLine("         INNER JOIN vn_CheckGoods b ON a.CheckID = b.CheckID");
                    sb.AppendLine("         INNER JOIN vn_CheckDetail c ON b.CheckGoodsID = c.CheckGoodsID");
                    sb.AppendLine("         INNER JOIN KS2_RenoticeApply ra on a.CheckID = ra.CheckID");
                    sb.AppendLine("         INNER JOIN KS2_RetailOrder x on ra.RetailOrderID = x.RetailOrderID");
                    sb.AppendLine("     WHERE 1 = 1");
                    // Only checks linked to one of the staged applications are pivoted.
                    sb.AppendLine("         AND EXISTS (SELECT 1 FROM [" + tbPureceiptInfo + "] p WHERE ra.RenoticeApplyID = p.RenoticeApplyID)");

                    sb.AppendLine("");
                    // Runs in the same batch after the SELECT INTO so the row table exists when
                    // the procedure reads it; the result lands in tbFromSizeInfo.
                    sb.AppendLine("EXEC p_GetColDataFromSize @RowTable = '" + tbWareHouse + "', @ColTable = '" + tbFromSizeInfo + "' ");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.ExecuteNonQuery();
                    }
                    string tbReceivedBarcode = DatabaseService.NewTempTableName();
                    sb.Clear();
                    // Same barcode mapping as in GetRefundData, keyed by application and check
                    // instead of receipt; sizes without a barcode or without a KS2_OnlineGoods row
                    // for the channel drop out.
                    sb.AppendLine("SELECT a.RenoticeApplyID, a.CheckID, bc.BarCode, og.WebBarcodeNum, a.Quantity ActualQuantity");
                    sb.AppendLine("    INTO " + tbReceivedBarcode);
                    sb.AppendLine("    FROM " + tbFromSizeInfo + " a");
                    sb.AppendLine("         INNER JOIN BarCode bc ON a.Goods_no = bc.Goods_no AND a.ColorID = bc.ColorID AND a.long = bc.Long AND a.Size = bc.Size");
                    sb.AppendLine("         INNER JOIN KS2_OnlineGoods og ON a.KSCustomer_ID = og.KSCustomer_ID AND og.Barcode = bc.BarCode");
                    sb.AppendLine("     WHERE 1 = 1");

                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.ExecuteNonQuery();
                    }

                    //退款前订单商品信息
                    sb.Clear();
                    sb.AppendLine(" SELECT APP.RenoticeApplyID,KSR.RetailOrderID,KSR.EOrderID,KSR.KSCustomer_ID");
                    sb.AppendLine(" ,KSRG.AutoID KSAutoID,APPG.AutoID AppAutoID,KSRG.BarCode,KSRG.EOrderGoodsID,KSRG.WebGoodsName,APPG.Quantity");
                    // WebBarcodeNum here is the order line's own value, while ActualQuantity comes
                    // from the received-barcode table.
                    sb.AppendLine(" , KSRG.WebBarcodeNum, pr.ActualQuantity");
                    sb.AppendLine(" FROM KS2_RenoticeApply APP ");
                    sb.AppendLine(" INNER JOIN KS2_RenoticeApplyGoods APPG on APP.RenoticeApplyID=APPG.RenoticeApplyID");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder KSR on KSR.RetailOrderID=APP.RetailOrderID");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods KSRG on KSR.RetailOrderID=KSRG.RetailOrderID AND APPG.KSAutoID=KSRG.AutoID");
                    //关联得到实际入库数据
                    sb.AppendLine("    INNER JOIN " + tbReceivedBarcode + " pr ON APP.RenoticeApplyID = pr.RenoticeApplyID AND APP.CheckID = pr.CheckID AND APPG.BarCode = pr.BarCode ");
                    sb.AppendLine(" Where 1=1 AND ISNULL(APP.RenoticeID,'') = '' ");
                    sb.AppendLine(" And Exists(SELECT 1 FROM [" + tbPureceiptInfo + "] CA WHERE CA.RenoticeApplyID=APP.RenoticeApplyID)");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        DataTable dt_RetailOrderGoods = db.ExecuteDataSet(command).Tables[0].Copy();
                        dt_RetailOrderGoods.TableName = "KS2_RetailOrderGoods";
                        ds.Tables.Add(dt_RetailOrderGoods);
                    }

                    //退款单信息
                    sb.Clear();
                    // Returns every refund whose EOrderID matches an order that has one of the
                    // staged applications, with no status filter, so closed and completed refunds
                    // are included here.
                    sb.AppendLine(" SELECT A.* from KS2_OnlineRefund A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder KSR on KSR.EOrderID=A.EOrderID");
                    sb.AppendLine(" WHERE EXISTS (SELECT 1 FROM KS2_RenoticeApply CA INNER JOIN [" + tbPureceiptInfo + "] CB ON CA.RenoticeApplyID = CB.RenoticeApplyID WHERE KSR.RetailOrderID = CA.RetailOrderID)");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        DataTable dt_RetailOrder = db.ExecuteDataSet(command).Tables[0].Copy();
                        dt_RetailOrder.TableName = "KS2_OnlineRefund";
                        ds.Tables.Add(dt_RetailOrder);
                    }

                    //换货单信息
                    sb.Clear();
                    sb.AppendLine("");
                    sb.AppendLine(" SELECT KSOR.* ");
                    sb.AppendLine(" FROM KS2_RenoticeApply APP");
                    sb.AppendLine(" INNER JOIN KS2_RenoticeApplyGoods APPG on APP.RenoticeApplyID=APPG.RenoticeApplyID");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods KSRG on APP.RetailOrderID=KSRG.RetailOrderID AND APPG.KSAutoID=KSRG.AutoID");
                    sb.AppendLine(" INNER JOIN KS2_OnlineExchange KSOR ON KSOR.BizOrderID=KSRG.EOrderGoodsID");
                    sb.AppendLine(" INNER JOIN KS2_Customer KC ON KSOR.KSCustomer_ID = KC.KSCustomer_ID");
                    sb.AppendLine(" LEFT JOIN KS2_ExchangeOrderStatusAdd C ON KC.PlatformID = C.PlatformID AND KSOR.[Status] = C.MappingID");
                    // The same exchange filters as GetRefundData, limited to applications without
                    // a notice.
                    sb.AppendLine(" Where 1=1 AND ISNULL(APP.RenoticeID,'') = ''");
                    sb.AppendLine(" AND ISNULL(KSOR.[Status],'')<>'CLOSED' AND ISNULL(KSOR.[Status],'')<>'SUCCESS'");
                    sb.AppendLine(" AND ISNULL(C.StatusID,0) <> 8 AND ISNULL(C.StatusID,0) <> 9 ");
                    sb.AppendLine(" And Exists(SELECT 1 FROM [" + tbPureceiptInfo + "] CA WHERE CA.RenoticeApplyID=APP.RenoticeApplyID)");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        DataTable dt_RetailOrder = db.ExecuteDataSet(command).Tables[0].Copy();
                        dt_RetailOrder.TableName = "KS2_OnlineExchange";
                        ds.Tables.Add(dt_RetailOrder);
                    }
                    return ds;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(GetRefundData)", ex, sb.ToString());
                throw ex;
            }
        }

        #endregion

        #region KS2_Reconciliation对账获取线上退货订单


        /// <summary>
        /// 获取线上退货订单
        /// </summary>
        /// <param name="dtRefundOrder"></param>
        /// <returns></returns>
        public DataTable GetOXOReturnOnlineRefund(DataTable dtRefundOrder)
        {
            // Enriches staged refund rows, which must carry Order_Return_Id, EOrderID, BarCode,
            // Quantity and Return_Reason, with the order line's DiscountPrice, the channel's
            // platform, return warehouse and customer, and the goods, color, length and size
            // behind the barcode; the output renames those input columns to RefundId, Num and
            // Reason.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbRefundOrder = DatabaseService.DataTableToSqlTmpTable(db, conn, dtRefundOrder);

                    sb.AppendLine("Select T.Order_Return_Id RefundId,T.EOrderID,T.BarCode,T.Quantity Num,T.Return_Reason Reason,AG.DiscountPrice");
                    sb.AppendLine(", B.PlatformID, B.ReturnWarehouse, B.Customer_ID,C.Goods_no, C.ColorID, C.Long, C.Size");
                    sb.AppendLine(" From " + tbRefundOrder + " T");
                    // The order is matched through GetEOrderIDByRetailOrderID, and the line
                    // through the refund's barcode.
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder A on T.EorderID=dbo.GetEOrderIDByRetailOrderID(A.RetailOrderID)");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods AG on A.RetailOrderID=AG.RetailOrderID And AG.BarCode=T.BarCode");
                    sb.AppendLine(" INNER JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    // The inner join on Barcode drops refund rows whose barcode is not in the
                    // barcode master, as do rows with no matching order line for the same barcode.
                    sb.AppendLine(" INNER JOIN Barcode C ON T.BarCode = C.Barcode");

                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        // Returned without Copy, so the table remains a member of the DataSet that
                        // ExecuteDataSet created and cannot be added to another DataSet as is.
                        DataTable dtNew = db.ExecuteDataSet(command).Tables[0];
                        return dtNew;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(GetOXOReturnOnlineRefund)", ex, sb.ToString());
                throw ex;
            }
        }



        /// <summary>
        /// 更新换货单确认收货状态
        /// </summary>
        /// <param name="disputeID">换货单号</param>
        /// <param name="isSuccess">是否成功</param>
        /// <param name="msg">确认信息</param>
        /// <returns></returns>
        public bool UpdateConfirm(string disputeID, bool isSuccess, string msg)
        {
            // Maps success to status 2 and failure to 0, and passes an empty receipt ID so only
            // the exchange row is updated.
            return UpdateConfirm(disputeID, isSuccess ? 2 : 0, msg, string.Empty);

        }

        /// <summary>
        /// 更新换货单确认收货状态
        /// </summary>
        /// <param name="disputeID">换货单号</param>
        /// <param name="status">确认状态</param>
        /// <param name="msg">确认信息</param>
        /// <param name="pureceiptID">收货单号</param>
        /// <returns></returns>
        public bool UpdateConfirm(string disputeID, int status, string msg, string pureceiptID)
        {
            // Writes the confirm status and message onto the exchange and, when a receipt ID is
            // given, the same status onto the receipt, both statements in a single command.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Length = 0;
                    
                    // Every KS2_OnlineExchange row with this DisputeID gets the status and
                    // message; no rows matching is not an error.
                    sb.AppendLine("UPDATE KS2_OnlineExchange SET IsConfirm = @IsConfirm,ConfirmMsg = @ConfirmMsg");
                    sb.AppendLine("WHERE DisputeID = @DisputeID");
                    // Whitespace or null receipt ID leaves the receipt out; otherwise the same
                    // batch stamps the receipt's goods-confirm status with the same @IsConfirm
                    // value and the current server time.
                    if (!string.IsNullOrWhiteSpace(pureceiptID))
                    {
                        sb.AppendLine();
                        sb.AppendLine("UPDATE A");
                        sb.AppendLine("SET A.AgConfirmGoodsStatus=@IsConfirm");
                        sb.AppendLine("   , A.AgConfirmGoodsTime = GETDATE()");
                        sb.AppendLine("FROM PuReceipt A");
                        sb.AppendLine("WHERE A.PureceiptID = @PureceiptID ");
                    }
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        db.AddInParameter(command, "IsConfirm", DbType.Int32, status);
                        db.AddInParameter(command, "ConfirmMsg", DbType.AnsiString, msg);
                        db.AddInParameter(command, "DisputeID", DbType.AnsiString, disputeID);
                        // The parameter is added under the same test that added the second
                        // statement, so the command never references an undeclared @PureceiptID.
                        if (!string.IsNullOrWhiteSpace(pureceiptID))
                        {
                            db.AddInParameter(command, "PureceiptID", DbType.AnsiString, pureceiptID);
                        }
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineExchange(UpdateConfirm)", ex, sb.ToString());
                throw ex;
            }
            // True is returned whenever no exception was raised, even if no row matched the
            // DisputeID.
            return true;
        }

        /// <summary>
        /// 根据退货申请单获取线上退款单
        /// </summary>
        /// <param name="dsRenoticeApply">退货申请单</param>
        /// <returns></returns>
        public DataTable GetOnlineRefundID(DataSet dsRenoticeApply)
        {
            // An empty platform ID means the query adds no platform filter.
            return GetOnlineRefundID(dsRenoticeApply, "");
        }

        /// <summary>
        /// 根据退货申请单获取线上退款单
        /// </summary>
        /// <param name="dsRenoticeApply">退货申请单</param>
        /// <param name="PlatformID">平台ID</param>
        /// <returns></returns>
        public DataTable GetOnlineRefundID(DataSet dsRenoticeApply, string PlatformID)
        {
            // Returns one row per selected application line that has a refund on the same
            // sub-order, with order, platform, delivery mode and return shipping data; Tables[0]
            // of dsRenoticeApply must carry RenoticeApplyID and AutoID.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbRenoticeApply = DatabaseService.DataTableToSqlTmpTable(db, conn, dsRenoticeApply.Tables[0]);

                    sb.AppendLine("SELECT E.RefundId,A.RetailOrderID,A.RenoticeApplyID,E.EOrderGoodsID,E.EOrderID,B.AutoID,D.KSCustomer_ID,D.PlatformID,D.OrderType,D.DeliveryMode");
                    sb.AppendLine("     , A.RenoticeID, PUT.PureceiptID, B.KSAutoID, C.BarCode, C.WebGoodsName, B.Quantity");
                    // Receipt shipping values take priority; when they are NULL or empty, or no
                    // receipt exists, the order line's return express number and carrier are used.
                    sb.AppendLine("     ,CASE WHEN ISNULL(PUT.ReturnExpressNo,'')='' THEN C.ReturnExpressNo ELSE PUT.ReturnExpressNo END ReturnExpressNo");
                    sb.AppendLine("     ,CASE WHEN ISNULL(PUT.ReturnLogisticsName,'')='' THEN C.ReturnLogisticsName ELSE PUT.ReturnLogisticsName END ReturnLogisticsName");
                    sb.AppendLine(" FROM KS2_RenoticeApply a");
                    sb.AppendLine("INNER JOIN KS2_RenoticeApplyGoods B ON A.RenoticeApplyID = B.RenoticeApplyID");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods C ON C.RetailOrderID = A.RetailOrderID AND C.AutoID = B.KSAutoID");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder D ON C.RetailOrderID = D.RetailOrderID");
                    // The inner join drops lines with no refund on their sub-order, and a
                    // sub-order with several refunds yields several rows.
                    sb.AppendLine("INNER JOIN KS2_OnlineRefund E ON C.EOrderGoodsID = E.EOrderGoodsID");
                    // Left join so applications whose notice has no receipt yet, or that have no
                    // notice, are still returned with NULL PureceiptID; a notice with several
                    // receipts repeats the row.
                    sb.AppendLine("LEFT JOIN PuReceipt PUT ON A.RenoticeID = PUT.RenoticeID");
                    // Matching both the application ID and its line AutoID limits the result to
                    // the lines the caller passed, not every line of each application.
                    sb.AppendLine("WHERE EXISTS(SELECT 1 FROM [" + tbRenoticeApply + "] CA WHERE CA.RenoticeApplyID = B.RenoticeApplyID AND CA.AutoID = B.AutoID)");
                    if (!string.IsNullOrEmpty(PlatformID))
                    {
                        // ISNULL makes orders without a platform compare as 0, so passing "0"
                        // selects those orders too.
                        sb.AppendLine("AND ISNULL(D.PlatformID,0)=@PlatformID");
                    }

                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        // The parameter is added under the same test as the clause so the text and
                        // parameters stay in step.
                        if (!string.IsNullOrEmpty(PlatformID))
                        {
                            db.AddInParameter(command, "PlatformID", DbType.AnsiString, PlatformID);
                        }
                        return db.ExecuteDataSet(command).Tables[0].Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(GetOnlineRefundID)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 根据退货申请单获取京东线上退款单
        /// </summary>
        /// <param name="dsRenoticeApply">退货申请单</param>
        /// <returns></returns>
        public DataTable GetJingDongRefundData(DataSet dsRenoticeApply)
        {
            // Uses only RenoticeApplyID from Tables[0], so every line of each listed application
            // is examined, and it adds receipt remarks; the query is limited to orders whose
            // PlatformID is 2.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbRenoticeApply = DatabaseService.DataTableToSqlTmpTable(db, conn, dsRenoticeApply.Tables[0]);

                    sb.AppendLine("SELECT E.RefundId,A.RetailOrderID,A.RenoticeApplyID,E.EOrderID,B.AutoID,D.KSCustomer_ID,D.PlatformID,PUT.Remark");
                    sb.AppendLine(" FROM KS2_RenoticeApply a");
                    sb.AppendLine("INNER JOIN KS2_RenoticeApplyGoods B ON A.RenoticeApplyID = B.RenoticeApplyID");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods C ON C.RetailOrderID = A.RetailOrderID AND C.AutoID = B.KSAutoID");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder D ON C.RetailOrderID = D.RetailOrderID");
                    // A refund matches when its EOrderID appears anywhere inside the string
                    // GetEOrderIDByRetailOrderID returns for the order and its barcode equals the
                    // line's barcode, so matching is by substring rather than equality.
                    sb.AppendLine("INNER JOIN KS2_OnlineRefund E ON CHARINDEX(E.EOrderID,dbo.GetEOrderIDByRetailOrderID(C.RetailOrderID))>0 AND C.BarCode = E.BarCode");
                    sb.AppendLine("LEFT JOIN PuReceipt PUT ON A.RenoticeID = PUT.RenoticeID");
                    sb.AppendLine("WHERE EXISTS(SELECT 1 FROM [" + tbRenoticeApply + "] CA WHERE CA.RenoticeApplyID = B.RenoticeApplyID)");
                    // ISNULL makes an order without a platform compare as 0, which never equals 2.
                    sb.AppendLine("AND ISNULL(D.PlatformID,0)=2");
                    // Newest refunds come first, so a caller taking the first row for a line gets
                    // the latest refund.
                    sb.AppendLine("ORDER BY E.Created DESC");

                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        return db.ExecuteDataSet(command).Tables[0].Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(GetOXOReturnOnlineRefund)", ex, sb.ToString());
                throw ex;
            }
        }


        #endregion

        #region KS2_RefundConfirm退款确认

        /// <summary>
        /// 查找退款订单
        /// </summary>
        /// <param name="dsFindCondition">查询条件</param>
        /// <param name="userNo">当前操作人</param>
        /// <returns></returns>
        public ResultDataSet FindRefundConfirm(DataSet dsFindCondition, string userNo)
        {
            /* ID说明：
             * RetailOrderID：零售订单号
             * EOrderID：渠道订单号
             * ReturnExpressNo：退货运单号
             * RenoticeID：通知单号
             * ReceiverName：收货人
             * ReceiverMobile：手机
             * ReceiverPhone：电话
             * RenoticeApplyID：退货申请单号
             * ReturnStatus：退货状态
             * CompletedStatus：完成状态
             * RenoticeApplyBegin：申请时间
             * RenoticeApplyEnd：
             * KSCustomer_ID：电商平台
             * BuyerNo：买家账号
             */
            Database db = DatabaseService.NewDatabase();
            // The connection is declared outside the using so the using statement can assign it;
            // it is still disposed when the block ends.
            DbConnection conn = null;
            StringBuilder sb = new StringBuilder();
            ResultDataSet result = new ResultDataSet();

            try
            {
                using (conn = db.CreateConnection())
                {
                    conn.Open();

                    // The permission temp table lists the customers the user may see; it is only
                    // used as a filter later when the returned name is non-empty.
                    string strRight = new KS2_Customer().GetRightCustomer(userNo, conn);
                    Tool.CreateClusteredIndex(db, conn, sb, strRight, "Customer_ID");
                    //是否抓取指定电商
                    string kscusttemp = string.Empty;
                    // Tables["dtKSCustomer_ID"] returns null when the table is absent, so a
                    // missing and an empty channel list both mean no channel filter.
                    if (dsFindCondition.Tables["dtKSCustomer_ID"] != null && dsFindCondition.Tables["dtKSCustomer_ID"].Rows.Count > 0)
                    {
                        kscusttemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dsFindCondition.Tables["dtKSCustomer_ID"]);
                        // The clustered index matches the EXISTS probe on KSCustomer_ID added at
                        // the end of the query.
                        using (DbCommand command = db.GetSqlStringCommand(string.Format("CREATE CLUSTERED INDEX IX_{0} ON [{0}](KSCustomer_ID)", kscusttemp)))
                        {
                            command.Connection = conn;
                            Tool.ExecuteNonQueryForLog(command);
                        }
                    }
                    //创建查询条件
                    FindHelper findHelper = new FindHelper(dsFindCondition);
                    findHelper.AddCondition("RetailOrderID", "C.RetailOrderID", DbType.AnsiString);
                    findHelper.AddCondition("BuyerNo", "C.BuyerNo", DbType.AnsiString);
                    // Express number searches look at the application's value first and fall back
                    // to the order line's when the application has none.
                    findHelper.AddCondition("ReturnExpressNo", "ISNULL(A.ReturnExpressNo,D.ReturnExpressNo)", DbType.AnsiString);
                    findHelper.AddCondition("RenoticeID", "A.RenoticeID", DbType.AnsiString);
                    findHelper.AddCondition("ReceiverName", "C.ReceiverName", DbType.AnsiString);
                    findHelper.AddCondition("ReceiverMobile", "C.ReceiverMobile", DbType.AnsiString);
                    findHelper.AddCondition("ReceiverPhone", "C.ReceiverPhone", DbType.AnsiString);
                    findHelper.AddCondition("RenoticeApplyID", "A.RenoticeApplyID", DbType.AnsiString);
                    // Return status is the receipt's Posted, else the check's Posted, else 0,
                    // compared for equality.
                    findHelper.AddCondition("ReturnStatus", "ISNULL(ISNULL(F.Posted,VC.Posted),0)", DbType.AnsiString, "=");
                    findHelper.AddCondition("CompletedStatus", "ISNULL(B.Posted,0)", DbType.AnsiString, "=");
                    // Select uses DataTable filter syntax on the ID column, so Tables[0] must have
                    // one; each date bound is registered only when its row is present, giving an
                    // open-ended range when one side is missing.
                    if (dsFindCondition.Tables[0].Select("ID='RenoticeApplyBegin'").Length > 0)
                    {
                        findHelper.AddCondition("RenoticeApplyBegin", "A.ApplyDate", DbType.DateTime, ">=");
                    }
                    if (dsFindCondition.Tables[0].Select("ID='RenoticeApplyEnd'").Length > 0)
                    {
                        findHelper.AddCondition("RenoticeApplyEnd", "A.ApplyDate", DbType.DateTime, "<=");
                    }
                    //是否抓取指定商品
                    string tbGoodsNo = string.Empty;
                    // An absent or empty Goods table means no goods filter; otherwise the goods
                    // numbers are staged and indexed for the EXISTS probe below.
                    if (dsFindCondition.Tables["Goods"] != null && dsFindCondition.Tables["Goods"].Rows.Count > 0)
                    {
                        tbGoodsNo = DatabaseService.DataTableToSqlTmpTable(db, conn, dsFindCondition.Tables["Goods"]);
                        Tool.CreateIndex(db, conn, sb, tbGoodsNo, "Goods_No");
                    }

                    // EOrderID is handled outside FindHelper because one channel order number has
                    // to expand to every retail order merged into it.
                    DataRow drEOrderID = Table.FirstRow(dsFindCondition.Tables[0], "ID='EOrderID'");
                    string tbEOrderID = string.Empty;
                    if (drEOrderID != null)
                    {
                        string strEOrderID = ConvertService.ConvertToString(drEOrderID["Data"]).Trim();
                        if (!string.IsNullOrWhiteSpace(strEOrderID))
                        {
                            //查找订单和合并订单
                            tbEOrderID = DatabaseService.NewTempTableName();
                            sb.Length = 0;
                            // The recursive CTE starts with the orders carrying this EOrderID and
                            // keeps adding the order named in MergeRetailOrderID; with R1 merged
                            // into R2 and R2 into R3 the result is R1, R2, R3. The leading
                            // semicolon ends any prior statement, as WITH requires, and SQL
                            // Server's default limit of 100 recursion levels applies.
                            sb.AppendLine(" ;WITH temOriginal AS");
                            sb.AppendLine(" (");
                            sb.AppendLine("     SELECT A.RetailOrderID, A.MergeRetailOrderID");
                            sb.AppendLine("     FROM KS2_RetailOrder A");
                            sb.AppendLine("     WHERE A.EOrderID = @EOrderID");
                            sb.AppendLine("     UNION ALL");
                            sb.AppendLine("     SELECT B.RetailOrderID, B.MergeRetailOrderID");
                            sb.AppendLine("     FROM temOriginal A");
                            sb.AppendLine("     INNER JOIN KS2_RetailOrder B ON A.MergeRetailOrderID = B.RetailOrderID");
                            sb.AppendLine(" )");
                            // DISTINCT removes orders reached by more than one path before the
                            // list is indexed.
                            sb.AppendLine(" SELECT DISTINCT RetailOrderID INTO [" + tbEOrderID + "] FROM temOriginal");
                            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                            {
                                cmd.Connection = conn;
                                db.AddInParameter(cmd, "EOrderID", DbType.AnsiString, strEOrderID);
                                cmd.ExecuteNonQuery();
                            }

                            Tool.CreateClusteredIndex(db, conn, sb, tbEOrderID, "RetailOrderID");
                        }

                    }
                    //查询退款订单
                    sb.Length = 0;
                    // Selected is a BIT column fixed at 0 in every row; ReturnStatus reads 待收退货
                    // while neither the receipt nor the check is posted and 已收退货 once either is.
                    sb.AppendLine("SELECT CAST(0 AS BIT) Selected,B.AutoID, ISNULL(B.Posted,0) Posted,CASE WHEN ISNULL(F.Posted,0) = 0 AND ISNULL(VC.Posted,0) = 0 THEN '待收退货' ELSE '已收退货' END  ReturnStatus");
                    // ReturnStock shows the warehouse number and name when a warehouse is set,
                    // otherwise the customer ID and name; when neither is set both CASE branches
                    // give NULL and the whole value is NULL.
                    sb.AppendLine(" ,RTRIM(CASE WHEN ISNULL(a.Warehouse_No,'')<>'' THEN a.Warehouse_No WHEN ISNULL(a.Customer_id,'')<>'' THEN a.Customer_id END) +'/'+ CASE WHEN ISNULL(a.Warehouse_No,'')<>'' THEN wh.Warehouse_Na WHEN ISNULL(a.Customer_id,'')<>'' THEN ct.Customer_Na END ReturnStock");
                    // Style 20 in a varchar(10) keeps only the yyyy-mm-dd part of the apply date.
                    sb.AppendLine(" ,CONVERT(varchar(10),a.ApplyDate, 20) RenoticeApplyDate");
                    sb.AppendLine(" ,CC.Abbrev,C.KSCustomer_ID,C.PlatformID");
                    sb.AppendLine(",dbo.GetEOrderIDByRetailOrderID(C.RetailOrderID) EOrderID,C.RetailOrderID,A.RenoticeID ,A.RenoticeApplyID");
                    // TotalFee is the line total, for example ReturnPrice 59.90 times Quantity 3
                    // gives 179.70.
                    sb.AppendLine(",B.Barcode,B.Goods_No,B.ColorID,VGC.Color,B.Long,B.Size,B.Quantity,(B.ReturnPrice * B.Quantity) TotalFee");
                    sb.AppendLine(",ISNULL(A.ReturnExpressNo,D.ReturnExpressNo) ReturnExpressNo ,D.ReturnLogisticsName ,ISNULL(F.Receipt_Date,vc.CheckDate) Receipt_Date");
                    // The row is labelled 换货 when any KS2_RetailExchange row shares the notice,
                    // otherwise 退货.
                    sb.AppendLine(",CASE WHEN EXISTS(SELECT 1 FROM KS2_RetailExchange CA WHERE CA.RenoticeID = A.RenoticeID) THEN '换货' ELSE '退货' END ExchangeStatus");
                    sb.AppendLine(",C.ReceiverName, B.ReturnReason, B.Remark, B.ModifyTime, B.ModifyUser, B.PostedTime, B.PostUser");
                    sb.AppendLine("FROM KS2_RenoticeApply A");
                    sb.AppendLine("INNER JOIN KS2_RenoticeApplyGoods B ON A.RenoticeApplyID = B.RenoticeApplyID");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder C ON A.RetailOrderID = C.RetailOrderID");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods D ON C.RetailOrderID = D.RetailOrderID AND B.KSAutoID = D.AutoID");
                    sb.AppendLine("LEFT JOIN Renotice E ON A.RenoticeID = E.RenoticeID");
                    // A notice with several receipts returns the application line once per
                    // receipt.
                    sb.AppendLine("LEFT JOIN PuReceipt F ON E.RenoticeID = F.RenoticeID");
                    sb.AppendLine("LEFT JOIN vGoodsColor VGC ON B.Goods_No = VGC.Goods_No AND B.ColorID = VGC.ColorID");
                    sb.AppendLine("LEFT JOIN KS2_Customer KC ON C.KSCustomer_ID=KC.KSCustomer_ID ");
                    sb.AppendLine(" LEFT JOIN Customer CC ON KC.Customer_ID=CC.Customer_ID");
                    sb.AppendLine("LEFT JOIN Warehouse WH ON WH.Warehouse_No=A.Warehouse_No");
                    sb.AppendLine("LEFT JOIN Customer CT ON CT.Customer_Id=A.Customer_Id");
                    sb.AppendLine("LEFT JOIN [vn_Check] VC ON VC.CheckID=A.CheckID ");
                    if (!string.IsNullOrWhiteSpace(tbEOrderID))
                    {
                        // When an EOrderID was given, the inner join to the merged-order list
                        // keeps only lines of those orders.
                        sb.AppendLine("INNER JOIN [" + tbEOrderID + "] RE ON C.RetailOrderID = RE.RetailOrderID");
                    }
                    // Applications with status 2 are excluded; a NULL status counts as 0 and is
                    // kept.
                    sb.AppendLine("WHERE ISNULL(A.Status,0) <> 2");
                    // The clauses FindHelper generated for the supplied conditions follow the
                    // fixed WHERE test.
                    sb.AppendLine(findHelper.GetConditionSQL());
                    if (!string.IsNullOrEmpty(tbGoodsNo))
                    {
                        sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + tbGoodsNo + "] CA WHERE CA.Goods_No = B.Goods_No)");
                    }
                    if (!string.IsNullOrEmpty(strRight))
                    {
                        // KC comes from a left join, so when this permission filter applies, rows
                        // whose channel has no customer cannot satisfy it and are excluded.
                        sb.AppendLine("   AND EXISTS (SELECT 1 FROM [" + strRight + "] CA WHERE CA.Customer_ID = KC.Customer_ID)");
                    }
                    if (!string.IsNullOrWhiteSpace(kscusttemp))
                    {
                        sb.AppendFormat("AND EXISTS (SELECT 1 FROM {0} D WHERE C.KSCustomer_ID = D.KSCustomer_ID) \n", kscusttemp);
                    }
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        // Ten minutes, since the query joins many tables and may run over wide
                        // date ranges.
                        command.CommandTimeout = 600;
                        foreach (FindParameter parameter in findHelper.Parameters)
                        {
                            // Values for the placeholders that GetConditionSQL wrote are added
                            // only once the text is final.
                            db.AddInParameter(command, parameter.Name, parameter.DbType, parameter.Value);
                        }
                        DataSet ds = db.ExecuteDataSet(command);
                        result.Result = ds;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RefundConfirm(Find)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 保存编辑的退款订单
        /// </summary>
        /// <param name="ds">退款数据集</param>
        /// <param name="userNo">当前操作人</param>
        /// <returns></returns>
        public Result Modify(DataSet ds, string userNo)
        {
            // Tables[0] of ds must carry RenoticeApplyID, AutoID and Remark; only the remark and
            // the modify stamp are written.
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;
            StringBuilder sb = new StringBuilder();
            Result result = new Result();

            try
            {
                using (conn = db.CreateConnection())
                {
                    conn.Open();

                    string strTempName = DatabaseService.DataTableToSqlTmpTable(db, conn, ds.Tables[0]);

                    sb.AppendLine("UPDATE KS2_RenoticeApplyGoods SET Remark = B.Remark, ModifyTime = GETDATE(), ModifyUser = @UserNo");
                    sb.AppendLine("FROM KS2_RenoticeApplyGoods A");
                    sb.AppendLine("INNER JOIN [" + strTempName + "] B ON A.RenoticeApplyID = B.RenoticeApplyID AND A.AutoID = B.AutoID");
                    // Posted lines are skipped without any error, so edits to confirmed lines are
                    // silently ignored.
                    sb.AppendLine("WHERE ISNULL(A.Posted,0) = 0");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        db.AddInParameter(command, "UserNo", DbType.AnsiString, userNo);
                        command.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RefundConfirm(Modify)", ex, sb.ToString());
                throw ex;
            }

            // The Result is returned as constructed, whether or not any line was changed.
            return result;
        }

        /// <summary>
        /// 确认
        /// </summary>
        /// <param name="renoticeApplyID">退款申请单ID</param>
        /// <param name="autoID">自动ID</param>
        /// <param name="userNo">当前操作人</param>
        public int RefundConfirm(string renoticeApplyID, string autoID, string userNo)
        {
            // Marks one application line as confirmed with the current time and user.
            Database db = DatabaseService.NewDatabase();
            DbConnection conn = null;
            StringBuilder sb = new StringBuilder();

            try
            {
                using (conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.AppendLine("UPDATE KS2_RenoticeApplyGoods SET Posted = 1, PostedTime = GETDATE(), PostUser = @UserNo");
                    // The Posted = 0 guard makes a repeated confirm on the same line change
                    // nothing, keeping the first PostedTime and PostUser.
                    sb.AppendLine("WHERE ISNULL(Posted,0) = 0 AND RenoticeApplyID = @RenoticeApplyID AND AutoID = @AutoID");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        db.AddInParameter(command, "RenoticeApplyID", DbType.AnsiString, renoticeApplyID);
                        db.AddInParameter(command, "AutoID", DbType.AnsiString, autoID);
                        db.AddInParameter(command, "UserNo", DbType.AnsiString, userNo);
                        command.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RefundConfirm(Post)", ex, sb.ToString());
                throw ex;
            }
            // Returns 1 whenever no exception occurred, including when the line did not exist or
            // was already posted.
            return 1;
        }

        #endregion

        #region 定时下载退款

        /// <summary>
        /// 获取空的退款数据
        /// </summary>
        public DataTable GetOnlinRefundEmpty()
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // WHERE 1 = 2 returns no rows but the column schema, giving callers an empty
                    // table shaped like a refund row to fill before SaveOnlineRefund.
                    sb.AppendLine("SELECT RefundId, EOrderID, EOrderGoodsID, Status, Created, Modified, Barcode, Num, Numiid, SkuId");
                    sb.AppendLine("    , RefundFee, RefundPhase, RefundVersion, CompanyName, ExpressNo, LogisticsID, Reason, Description, AlipayNo, BuyerNo, SellerNick, Cs_status");
                    sb.AppendLine("    , GoodReturnTime, GoodStatus, HasGoodReturn, OrderStatus, Payment, Price, TotalFee, ShippingType, KSCustomer_ID,StoreID,BuyerOpenId");
                    sb.AppendLine(" FROM KS2_OnlineRefund WITH(NOLOCK)");
                    sb.AppendLine(" WHERE 1 = 2");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(command);
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(GetOnlinRefundEmpty)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 更新退款状态
        /// </summary>
        /// <param name="dtOnlineRefund">线上退款单</param>
        /// <param name="platformID">平台</param>
        public void UpateRefundStatus(DataTable dtOnlineRefund, int platformID)
        {
            // The input is logged as XML before any database work; a table without a DataSet is
            // added to a new one, so afterwards dtOnlineRefund.DataSet points at that new DataSet.
            DataSet debugDs = new DataSet();
            if (dtOnlineRefund.DataSet != null) debugDs = dtOnlineRefund.DataSet;
            else debugDs.Tables.Add(dtOnlineRefund);
            Log.Instance.SaveLog("KS2_OnlineRefund(UpateRefundStatus)", debugDs.GetXml());
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    KS2_OrderStatus dalOrderStatus = new KS2_OrderStatus();
                    // Loads this platform's status mapping into the shared field that the
                    // converter below searches.
                    _ks_GoodsRefundStatusExListOtherPlatformID = dalOrderStatus.GetKS2_OrderGoodsRefundStatus(platformID);
                    foreach (DataRow dr in dtOnlineRefund.Rows)
                    {
                        // Each row's Status is rewritten in place: DBNull or the literal "none"
                        // becomes DBNull, anything else becomes the unified ID; one unmapped
                        // status throws ArgumentException and aborts the call before any row is
                        // written.
                        dr["Status"] = dr["Status"] != DBNull.Value && dr["Status"].ToString() != "none"
                                           ? ConvertGoodsRefundStatusIDOtherPlatFormID(ConvertService.ConvertToString(dr["EOrderID"]), dr["Status"].ToString())
                                           : null;
                    }
                    // Staged after conversion, so the temp table already carries unified status
                    // IDs.
                    string tbOnlineRefundTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineRefund);
                    var tran = conn.BeginTransaction();

                    #region 更新线上退款单

                    sb.Length = 0;
                    // HasGoodsReturn keeps the stored value when the incoming flag is NULL or 0,
                    // so a refund can set it but never clear it; the other refund fields are
                    // overwritten.
                    sb.AppendLine("UPDATE A SET RefundID = B.RefundId, RefundStatus = B.Status, RefundReason = B.Reason, RefundAmount = B.RefundFee, RefundApplyTime = B.Created, HasGoodsReturn = CASE WHEN ISNULL(B.HasGoodReturn,0)=0 THEN A.HasGoodsReturn ELSE B.HasGoodReturn END");
                    sb.AppendLine(" FROM [KS2_RetailOrderGoods] A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder K ON A.RetailOrderID = K.RetailOrderID ");
                    // Rows match on sub-order ID and the order's EOrderID together, so a sub-order
                    // ID reused across orders cannot update the wrong line.
                    sb.AppendLine(" INNER JOIN [" + tbOnlineRefundTemp + "] B ON A.EOrderGoodsID = B.EOrderGoodsID AND B.EOrderID = K.EOrderID");
                    // Only orders on platforms 18 and 34 are updated, whatever platformID was
                    // passed; the argument only selects the status mapping.
                    sb.AppendLine(" WHERE K.PlatformID IN (18,34) ");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }
                    #endregion
                    tran.Commit();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(UpateRefundStatus)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 基于子订单更新退款状态 (天猫、抖音、京东、拼多多收货OXO化，至统一后的渠道退供单)
        /// </summary>
        /// <param name="dtOnlineRefund"></param>
        /// <param name="platformID">平台ID</param>
        public void UpateRefundStatusBySubOrderID(DataTable dtOnlineRefund, int platformID)
        {
            // Same flow as UpateRefundStatus, except that platform 40 derives its status from the
            // return flag and the update is limited to the platform passed in.
            DataSet debugDs = new DataSet();
            if (dtOnlineRefund.DataSet != null) debugDs = dtOnlineRefund.DataSet;
            else debugDs.Tables.Add(dtOnlineRefund);
            Log.Instance.SaveLog("KS2_OnlineRefund(UpateRefundStatusBySubOrderID)", debugDs.GetXml());
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    KS2_OrderStatus dalOrderStatus = new KS2_OrderStatus();
                    _ks_GoodsRefundStatusExListOtherPlatformID = dalOrderStatus.GetKS2_OrderGoodsRefundStatus(platformID);
                    foreach (DataRow dr in dtOnlineRefund.Rows)
                    {
                        // Platform 40 ignores the incoming status: a row with a goods return
                        // becomes WAIT_SELLER_CONFIRM_GOODS and one without becomes SUCCESS, and
                        // the mapping list is not consulted.
                        if (platformID == 40)
                        {
                            dr["Status"] = ConvertService.ConvertToBool(dr["HasGoodReturn"])
                                ? "WAIT_SELLER_CONFIRM_GOODS" : "SUCCESS";
                        }
                        else
                        {
                            // Other platforms convert through the mapping list; DBNull or "none"
                            // becomes DBNull and an unmapped status throws before anything is
                            // staged.
                            dr["Status"] = dr["Status"] != DBNull.Value && dr["Status"].ToString() != "none"
                                              ? ConvertGoodsRefundStatusIDOtherPlatFormID(ConvertService.ConvertToString(dr["EOrderID"]), dr["Status"].ToString())
                                              : null;
                        }
                    }
                    string tbOnlineRefundTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineRefund);
                    var tran = conn.BeginTransaction();

                    #region 更新线上退款单

                    sb.Length = 0;
                    sb.AppendLine("UPDATE A SET RefundID = B.RefundId, RefundStatus = B.Status, RefundReason = B.Reason, RefundAmount = B.RefundFee, RefundApplyTime = B.Created, HasGoodsReturn = CASE WHEN ISNULL(B.HasGoodReturn,0)=0 THEN A.HasGoodsReturn ELSE B.HasGoodReturn END");
                    sb.AppendLine(" FROM [KS2_RetailOrderGoods] A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder K ON A.RetailOrderID = K.RetailOrderID ");
                    sb.AppendLine(" INNER JOIN [" + tbOnlineRefundTemp + "] B ON A.EOrderGoodsID = B.EOrderGoodsID AND B.EOrderID = K.EOrderID");
                    // platformID is an int, so formatting it into the text yields a single numeric
                    // value.
                    sb.AppendLine(string.Format(" WHERE K.PlatformID IN ({0}) ", platformID));
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }
                    #endregion
                    tran.Commit();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(UpateRefundStatusBySubOrderID)", ex, sb.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// 其他平台转换平台线上退款状态为统一线上退款状态
        /// </summary>
        /// <param name="eorderID">线上订单号</param>
        /// <param name="mappingID">线上退货状态</param>
        /// <returns></returns>
        public string ConvertGoodsRefundStatusIDOtherPlatFormID(string eorderID, string mappingID)
        {
            // The search ignores case, so a MappingID of "wait_x" matches an incoming "WAIT_X",
            // and the first matching entry wins.
            var ksStatus = _ks_GoodsRefundStatusExListOtherPlatformID.Find(m => string.Compare(m.MappingID, mappingID, true) == 0);
            if (ksStatus == null)
            {
                // The message names both the order and the unmapped status so a failing row can be
                // traced from the log.
                throw new ArgumentException(string.Format("线上退款状态转换成线下状态失败：线上订单号 {0} 不包含MappingID = '{1}'的订单状态。", eorderID, mappingID), "mappingID");
            }
            return ksStatus.ID;
        }

        #endregion

        /// <summary>
        /// 退货通知单流水号类型
        /// </summary>
        /// <param name="ksCustomerID"></param>
        /// <returns></returns>
        public string CreateRenotice(string ksCustomerID)
        {
            // Creates return notices for every JIT return that still has goods rows without a
            // notice, then marks finished returns, and returns the channel IDs skipped for lacking
            // a return warehouse, one per line. The ksCustomerID argument drives the PO lookup and
            // price option for all returns, while each return's own KSCustomer_ID is used only in
            // messages.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            StringBuilder sbError = new StringBuilder();
            DataTable dtReturnSn = null;

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    // When this option is on, all matched POs of a return go into one notice;
                    // otherwise one notice is created per PO.
                    bool isNoSplitByVipPO = ConvertService.ConvertToBool(Fgs.DAL.Generic.GetOptions(db, conn, "KS2_JITCreateRenoticeNoSplitByVipPO"));
                    // The size count fixes how many size columns the RenoticeDetail insert fills.
                    int sizeCount = Tool.GetSizeCount();

                    //获取所有未生成通知单退供单
                    sb.Clear();
                    // Candidates are returns not yet marked done that still have at least one
                    // goods row without a notice.
                    sb.AppendLine("SELECT DISTINCT A.ReturnSn,B.ReturnWarehouse,B.Customer_ID,A.KSCustomer_ID");
                    sb.AppendLine(" FROM KS2_JItReturnInfo A");
                    sb.AppendLine(" INNER JOIN KS2_Customer B ON A.KSCustomer_ID=B.KSCustomer_ID");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine("  AND ISNULL(A.RenoticeStatus,0)=0");
                    sb.AppendLine("  AND EXISTS(SELECT 1 FROM KS2_JItReturnInfoGoods CA WHERE CA.ReturnSn=A.ReturnSn AND ISNULL(CA.RenoticeID,'')='')");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        dtReturnSn = db.ExecuteDataSet(command).Tables[0].Copy();
                    }
                    foreach (DataRow dr in dtReturnSn.Rows)
                    {
                        string row_ReturnSn = ConvertService.ConvertToString(dr["ReturnSn"]);
                        string row_ReturnWare = ConvertService.ConvertToString(dr["ReturnWarehouse"]);
                        string row_KSCustomerID = ConvertService.ConvertToString(dr["KSCustomer_ID"]);

                        // A return whose channel lacks a return warehouse is skipped; removing an
                        // earlier "ID + newline" before appending it again keeps each channel ID
                        // once, so two skipped returns of channel K1 still leave a single K1 line.
                        if (string.IsNullOrWhiteSpace(row_ReturnWare))
                        {
                            sbError.Replace(row_KSCustomerID + Environment.NewLine, "");
                            sbError.AppendLine(row_KSCustomerID);
                            continue;
                        }

                        string row_CustomerID = ConvertService.ConvertToString(dr["Customer_ID"]);

                        //生成临时表生成退货通知单：VipPoOrderID
                        DataTable dtRenoticeTempData = GetRenoticeTempData(db, conn, sb, row_ReturnSn);

                        DataTable dtTemp = dtRenoticeTempData.Copy();
                        // The copy's column is renamed to Po_No for the PO lookup, leaving the
                        // original table with VipPoOrderID for the per-PO loop.
                        dtTemp.Columns["VipPoOrderID"].ColumnName = "Po_No";
                        DataTable dtPoCooperationNo = new KS2_VIPJITOrderProcess().GetPoCooperationNo(dtTemp, ksCustomerID).Tables[0];
                        if (isNoSplitByVipPO)
                        {
                            // Matched POs are staged under the VipPoOrderID name that the private
                            // overload's filter joins on; when no PO matched, no notice is created
                            // for this return.
                            DataTable dtVipPo = dtPoCooperationNo.Copy();
                            if (dtVipPo.Rows.Count > 0)
                            {
                                dtVipPo.Columns["Po_No"].ColumnName = "VipPoOrderID";
                                string tempVipPO = Tool.DataTableToSqlTmpTable(db, conn, dtVipPo);
                                Tool.CreateClusteredIndex(db, conn, sb, tempVipPO, "VipPoOrderID");
                                CreateRenotice(ksCustomerID, db, sb, conn, sizeCount, row_ReturnSn, row_ReturnWare, row_CustomerID, string.Empty, tempVipPO);
                            }
                        }
                        else
                        {
                            var poTemp = dtPoCooperationNo.AsEnumerable();
                            // Each PO must appear in the lookup result, compared without regard to
                            // case; unmatched POs are logged and skipped while the rest of the
                            // return continues.
                            foreach (DataRow drVipPo in dtRenoticeTempData.Rows)
                            {
                                string strVipPo = ConvertService.ConvertToString(drVipPo["VipPoOrderID"]);
                                var emTemp = from x in poTemp
                                             where string.Equals(x.Field<string>("Po_No"), strVipPo, StringComparison.CurrentCultureIgnoreCase)
                                             select x;
                                if (emTemp.Count() <= 0)
                                {
                                    Log.Instance.SaveLog("退供单无法关联匹配PO单信息,已跳过生成", "退供单号:" + row_ReturnSn + "，PO单号:" + strVipPo + "，电商渠道:" + row_KSCustomerID);
                                    continue;
                                }
                                CreateRenotice(ksCustomerID, db, sb, conn, sizeCount, row_ReturnSn, row_ReturnWare, row_CustomerID, strVipPo, string.Empty);
                            }
                        }
                    }
                    // After all returns are processed, any return whose goods rows all carry a
                    // notice is marked done; because the private overload swallows failures, a
                    // return with a failed PO keeps unassigned rows and is retried on the next
                    // call.
                    sb.Clear();
                    sb.AppendLine(" UPDATE A");
                    sb.AppendLine(" SET A.RenoticeStatus=1");
                    sb.AppendLine(" FROM KS2_JItReturnInfo A ");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine("  AND NOT EXISTS(SELECT 1 FROM KS2_JItReturnInfoGoods CA WHERE CA.ReturnSn=A.ReturnSn AND ISNULL(CA.RenoticeID,'')='')");
                    // The second EXISTS stops returns that have no goods rows at all from being
                    // marked done.
                    sb.AppendLine("  AND EXISTS(SELECT 1 FROM KS2_JItReturnInfoGoods CA WHERE CA.ReturnSn=A.ReturnSn)");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.ExecuteNonQuery();
                    }
                    // An empty string means no return was skipped for a missing warehouse.
                    return sbError.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(CreateRenotice)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 生成退货通知单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="sb"></param>
        /// <param name="conn"></param>
        /// <param name="sizeCount"></param>
        /// <param name="strReturnSn"></param>
        /// <param name="strReturnWare"></param>
        /// <param name="strCustomerID"></param>
        /// <param name="strVipPo">渠道PO单号</param>
        /// <param name="tempVipPO">PO单号临时表</param>
        /// <returns></returns>
        private void CreateRenotice(string ksCustomerID, Database db, StringBuilder sb, DbConnection conn, int sizeCount, string strReturnSn, string strReturnWare, string strCustomerID, string strVipPo, string tempVipPO)
        {
            // Builds one notice with its goods and detail rows for a return, limited either to the
            // POs in tempVipPO or to the single PO strVipPo; @VipPoOrderID is passed to every
            // command in both modes, though only the single-PO filter refers to it.
            StringBuilder sqlPo = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(tempVipPO))
            {
                sqlPo.AppendLine("  AND EXISTS(SELECT 1 FROM [" + tempVipPO + "] CA WHERE CA.VipPoOrderID=A.VipPoOrderID)");
            }
            else
            {
                sqlPo.AppendLine("  AND A.VipPoOrderID=@VipPoOrderID");
            }
            //生成商品信息临时表
            string tbOriginalGoodsNo = DatabaseService.NewTempTableName();
            sb.Clear();
            sb.AppendLine("SELECT DISTINCT A.Goods_No");
            sb.AppendLine(" INTO [" + tbOriginalGoodsNo + "]");
            sb.AppendLine(" FROM KS2_JItReturnInfoGoods A");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine("  AND A.ReturnSn=@ReturnSn");
            sb.AppendLine(sqlPo.ToString());
            sb.AppendLine(" GROUP BY A.Goods_No");
            using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
            {
                command.Connection = conn;
                db.AddInParameter(command, "ReturnSn", DbType.AnsiString, strReturnSn);
                db.AddInParameter(command, "VipPoOrderID", DbType.AnsiString, strVipPo);
                command.ExecuteNonQuery();
            }
            //获取调价临时表
            DataTable dtModifyPrice = GetModifyPrice(db, conn, ksCustomerID, strCustomerID, tbOriginalGoodsNo);

            string strModifyPriceName = string.Empty;
            if (dtModifyPrice != null && dtModifyPrice.Rows.Count > 0)
            {
                strModifyPriceName = DatabaseService.DataTableToSqlTmpTable(db, conn, dtModifyPrice);
            }

            // The notice number is obtained before the transaction opens.
            string RenoticeID = IDHelper.GetBillNo("T", "Renotice", "RenoticeID", "", 6);
            // The lock, header, goods, detail, sync task and write-back share one transaction, so
            // a failure at any step leaves no partial notice.
            var tran = conn.BeginTransaction();
            try
            {
                //锁定退供单商品行
                sb.Clear();
                // Setting RenoticeID to itself changes nothing but takes exclusive locks on the
                // return's goods rows, so a concurrent run over the same rows waits until this
                // transaction ends.
                sb.AppendLine("UPDATE A");
                sb.AppendLine(" SET A.RenoticeID=A.RenoticeID");
                sb.AppendLine(" FROM KS2_JItReturnInfoGoods A");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine("  AND A.ReturnSn=@ReturnSn");
                sb.AppendLine(sqlPo.ToString());
                using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    command.Transaction = tran;
                    db.AddInParameter(command, "ReturnSn", DbType.AnsiString, strReturnSn);
                    db.AddInParameter(command, "VipPoOrderID", DbType.AnsiString, strVipPo);
                    command.ExecuteNonQuery();
                }
                //生成Renotice
                sb.Clear();
                // The header is created already posted, with today's date as estimated, input and
                // posted date.
                sb.AppendLine("INSERT INTO Renotice (RenoticeID, Esti_Date, Manual_ID, ReturnType, PriceType, RetailOrderID");
                sb.AppendLine("                   , Warehouse_No, Customer_ID, Input_Date,Input_Time, Operator, Posted, PostUser, PostedDate, Remark,VipPoOrderID)");
                sb.AppendLine(" VALUES (@RenoticeID, Convert(VARCHAR(10),GETDATE(),23), @Manual_ID, @ReturnType, @PriceType, @RetailOrderID");
                sb.AppendLine("       , @Warehouse_No, @Customer_ID, Convert(VARCHAR(10),GETDATE(),23),GETDATE(), @Operator, @Posted, @PostUser, Convert(VARCHAR(10),GETDATE(),23), @Remark,@VipPoOrderID)");
                using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                {
                    db.AddInParameter(command, "RenoticeID", DbType.AnsiString, RenoticeID);
                    // Manual_ID carries the PO number, or the return number when several POs are
                    // grouped and strVipPo is empty.
                    db.AddInParameter(command, "Manual_ID", DbType.AnsiString, string.IsNullOrWhiteSpace(strVipPo) ? strReturnSn : strVipPo);
                    db.AddInParameter(command, "ReturnType", DbType.AnsiString, "批发");
                    db.AddInParameter(command, "PriceType", DbType.AnsiString, "补货");
                    db.AddInParameter(command, "RetailOrderID", DbType.AnsiString, "");
                    db.AddInParameter(command, "Warehouse_No", DbType.AnsiString, strReturnWare);
                    db.AddInParameter(command, "Customer_ID", DbType.AnsiString, strCustomerID);
                    db.AddInParameter(command, "Operator", DbType.AnsiString, "system");
                    db.AddInParameter(command, "Posted", DbType.Boolean, true);
                    db.AddInParameter(command, "PostUser", DbType.AnsiString, "system");
                    db.AddInParameter(command, "Remark", DbType.AnsiString, string.Format("由唯品会退供单自动生成，退供单号：{0}", strReturnSn));
                    db.AddInParameter(command, "VipPoOrderID", DbType.AnsiString, strVipPo);
                    command.Connection = conn;
                    command.Transaction = tran;
                    command.ExecuteNonQuery();
                }
                //生成RenoticeGoods
                sb.Clear();
                sb.AppendLine("INSERT INTO RenoticeGoods (RenoticeID, RenoticeGoodsID, Goods_No,Quantity, UnitPrice, BalancePrice, Discount,TaxRate)");
                // RenoticeGoodsID is the notice number plus a five-digit row number: STR
                // right-aligns in five characters and REPLACE turns the spaces into zeros, so row
                // 3 becomes 00003. Quantities are summed per goods and the price is
                // quantity-weighted: rows 2 at 100 and 1 at 130 give (200 + 130) / 3 = 110.
                sb.AppendLine("SELECT @RenoticeID,@RenoticeID + REPLACE(STR(ROW_NUMBER() OVER (ORDER BY A.Goods_No), 5), ' ', '0')");
                sb.AppendLine(",A.Goods_No,SUM(A.Quantity),SUM(A.UnitPrice*A.Quantity)/SUM(A.Quantity)");
                sb.AppendLine(",SUM(A.UnitPrice*A.Quantity)/SUM(A.Quantity)");
                if (!string.IsNullOrWhiteSpace(strModifyPriceName))
                {
                    // The discount divides the average price by the adjusted BuPrice when one
                    // exists, else by the customer discount times the batch price, else by the
                    // batch price, else by 1; an average 110 with no BuPrice, discount 0.5 and
                    // batch price 200 gives 110 / 100 = 1.1.
                    sb.AppendLine(", (SUM(A.UnitPrice*A.Quantity)/SUM(A.Quantity))/ISNULL(ISNULL(MP.BuPrice,ISNULL(CUS.Discount*vdp.DpPriceByBatch,vdp.DpPriceByBatch)),1)");
                }
                else
                {
                    // Without adjusted prices the discount is 1 when the batch price is NULL or 0,
                    // otherwise the average over the batch price, such as 110 / 200 = 0.55.
                    sb.AppendLine(", CASE WHEN ISNULL(vdp.DpPriceByBatch,0)=0 THEN 1 ELSE (SUM(A.UnitPrice*A.Quantity)/SUM(A.Quantity))/vdp.DpPriceByBatch END");
                }
                // The tax rate is zero when the average price is zero, so the division below never
                // runs on zero. Otherwise it is the quantity-weighted average NotTaxPrice over the
                // average unit price.
                sb.AppendLine(",CASE WHEN ISNULL(SUM(A.UnitPrice*A.Quantity)/SUM(A.Quantity),0)=0 THEN 0 ELSE (SUM(A.NotTaxPrice*A.Quantity)/SUM(A.Quantity))/(SUM(A.UnitPrice*A.Quantity)/SUM(A.Quantity)) END");
                sb.AppendLine(" ");
                sb.AppendLine(" FROM KS2_JItReturnInfoGoods A");
                if (!string.IsNullOrWhiteSpace(strModifyPriceName))
                {
                    sb.AppendLine("LEFT JOIN [" + strModifyPriceName + "] MP ON A.Goods_No=MP.Goods_No");
                }
                // Goods with no batch price row for the customer are left out of RenoticeGoods,
                // and so also out of the detail, which joins through RenoticeGoods.
                sb.AppendLine("     INNER JOIN vGoodsDpPrice vdp ON vdp.Goods_No=A.Goods_No AND vdp.Customer_ID=@Customer_ID");
                sb.AppendLine(" INNER JOIN Customer cus ON CUS.Customer_ID=@Customer_ID");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine("  AND A.ReturnSn=@ReturnSn");
                sb.AppendLine(sqlPo.ToString());
                // The joined price columns are grouped so they can be used outside the aggregates;
                // MP.BuPrice exists only when the adjusted-price table was joined.
                sb.AppendLine(" GROUP BY A.Goods_No,CUS.Discount,vdp.DpPriceByBatch" + (string.IsNullOrWhiteSpace(strModifyPriceName) ? "" : ",MP.BuPrice"));
                using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    db.AddInParameter(command, "ReturnSn", DbType.AnsiString, strReturnSn);
                    db.AddInParameter(command, "VipPoOrderID", DbType.AnsiString, strVipPo);
                    db.AddInParameter(command, "RenoticeID", DbType.AnsiString, RenoticeID);
                    db.AddInParameter(command, "Customer_ID", DbType.AnsiString, strCustomerID);
                    command.Transaction = tran;
                    command.ExecuteNonQuery();
                }
                //生成RenoticeDetail
                sb.Clear();
                // One detail row per goods, color and length, with quantities spread over the
                // positional size columns.
                sb.AppendLine("INSERT INTO RenoticeDetail (RenoticeGoodsID, ColorID, Long," + Commons.GetListSizeString(sizeCount, "", false) + ")");
                // The i-th generated sum fills the i-th size column named in the INSERT list.
                sb.AppendLine("SELECT  C.RenoticeGoodsID, A.ColorID, A.Long," + GetRowSizeStringForCol(sizeCount, "B.", "A.", ""));
                sb.AppendLine(" FROM KS2_JItReturnInfoGoods A");
                // A left join, so a size with no vGoodsSize row leaves FieldName NULL and its
                // quantity lands in no size column.
                sb.AppendLine(" LEFT JOIN vGoodsSize B ON A.Goods_No=B.Goods_no AND B.Size=A.Size");
                // Joining this notice's goods rows by Goods_No gives each detail row its
                // RenoticeGoodsID.
                sb.AppendLine(" INNER JOIN RenoticeGoods C ON A.Goods_No=C.Goods_No");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine("  AND C.RenoticeID=@RenoticeID");
                sb.AppendLine("  AND A.ReturnSn=@ReturnSn");
                sb.AppendLine(sqlPo.ToString());
                sb.AppendLine(" GROUP BY C.RenoticeGoodsID,A.Goods_No,A.ColorID,A.Long");
                using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    db.AddInParameter(command, "ReturnSn", DbType.AnsiString, strReturnSn);
                    db.AddInParameter(command, "VipPoOrderID", DbType.AnsiString, strVipPo);
                    db.AddInParameter(command, "RenoticeID", DbType.AnsiString, RenoticeID);
                    command.Transaction = tran;
                    command.ExecuteNonQuery();
                }
                //同步总部
                Central.Task.AddTask(db, conn, tran, "channelRenotice", RenoticeID, Central.Task.TaskType.单据创建报告);
                //回写退供单
                sb.Clear();
                // Writing the notice number back takes these rows out of the pending set that the
                // outer loop and GetRenoticeTempData filter on.
                sb.AppendLine("UPDATE A");
                sb.AppendLine(" SET A.RenoticeID=@RenoticeID");
                sb.AppendLine(" FROM KS2_JItReturnInfoGoods A");
                sb.AppendLine(" WHERE 1=1");
                sb.AppendLine("  AND A.ReturnSn=@ReturnSn");
                sb.AppendLine(sqlPo.ToString());
                using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    command.Transaction = tran;
                    db.AddInParameter(command, "ReturnSn", DbType.AnsiString, strReturnSn);
                    db.AddInParameter(command, "VipPoOrderID", DbType.AnsiString, strVipPo);
                    db.AddInParameter(command, "RenoticeID", DbType.AnsiString, RenoticeID);
                    command.ExecuteNonQuery();
                }
                tran.Commit();
                // Cleared after commit so the catch below does not try to roll back a committed
                // transaction.
                tran = null;
            }
            catch (Exception ex)
            {
                // Failures are rolled back and logged with the return and PO numbers but not
                // rethrown, so the caller goes on to the next PO or return.
                if (tran != null) { tran.Rollback(); }
                Log.Instance.SaveLog(string.Format("退供单自动生成退货通知单失败：单号{0},PO单号{1}", strReturnSn, strVipPo), ex, sb.ToString());
            }
        }

        /// <summary>
        /// 获取可调价商品
        /// </summary>
        /// <returns></returns>
        private DataTable GetModifyPrice(Database db, DbConnection conn, string ksCustomer_ID, string CustomerID, string tbGoodsNoInfo)
        {
            // Returns Goods_No and BuPrice rows for the goods in tbGoodsNoInfo, or null when the
            // channel does not use JIT prices.
            StringBuilder sb = new StringBuilder();
            DbCommand command = null;
            DataTable dt = null;
            try
            {
                bool isJITPrice = _dalKS2_OptionsProcess.IsOptionsTrue(ksCustomer_ID, KS2_OptionsProcess.OptionsKey.KS2_JITIsUsePrice);
                if (!isJITPrice) return null;

                string tbGoodsNo = DatabaseService.NewTempTableName();
                sb.Clear();
                sb.AppendLine("SELECT DISTINCT A.Goods_No");
                sb.AppendLine(" into [" + tbGoodsNo + "]");
                sb.AppendLine(" FROM [" + tbGoodsNoInfo + "] A");

                using (command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    command.ExecuteNonQuery();
                }
                Tool.CreateClusteredIndex(db, conn, sb, tbGoodsNo, "Goods_No");
                // Builds the batch price table for this customer over the listed goods; the query
                // below reads Goods_No and BuPrice from it.
                string tbPriceTable = Fgs.DAL.Price.GetPriceTableByBatch(db, conn, CustomerID, tbGoodsNoInfo);
                sb.Length = 0;
                // Only goods that have a price row are returned; callers treat a null or empty
                // result as no adjusted prices.
                sb.AppendLine("SELECT DISTINCT A.Goods_No,B.BuPrice");
                sb.AppendLine("FROM [" + tbGoodsNoInfo + "] A");
                sb.AppendLine("INNER JOIN [" + tbPriceTable + "] B ON A.Goods_No=B.Goods_No");
                using (command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    dt = db.ExecuteDataSet(command).Tables[0];
                }
                return dt;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderProcess(GetModifyPrice)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获得退货生成通知单数据
        /// </summary>
        /// <param name="RefundSn"></param>
        /// <returns></returns>
        private DataTable GetRenoticeTempData(Database db, DbConnection conn, StringBuilder sb, string RefundSn)
        {
            // Returns the PO IDs of a return that still have goods rows without a notice.
            sb.Clear();
            sb.AppendLine("SELECT A.VipPoOrderID");
            sb.AppendLine(" FROM KS2_JItReturnInfoGoods A ");
            sb.AppendLine(" WHERE 1=1");
            sb.AppendLine(" AND ISNULL(A.RenoticeID,'')=''");
            sb.AppendLine(" AND A.ReturnSn=@ReturnSn");
            // A return with any goods row missing goods number or color, or missing both length
            // and size, is excluded as a whole, so none of its POs produce a notice.
            sb.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_JItReturnInfoGoods CA WHERE A.ReturnSn = CA.ReturnSn AND (ISNULL(CA.Goods_no,'')='' OR ISNULL(CA.ColorID,'')='' OR ISNULL(CA.Long,'')='' AND ISNULL(CA.Size,'')='') )");
            sb.AppendLine(" GROUP BY A.VipPoOrderID");
            // POs whose unassigned rows sum to zero or less are left out.
            sb.AppendLine(" HAVING SUM(A.Quantity)>0");
            using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
            {
                command.Connection = conn;
                db.AddInParameter(command, "ReturnSn", DbType.AnsiString, RefundSn);
                return db.ExecuteDataSet(command).Tables[0].Copy();
            }
        }

        /// <summary>
        /// 获得尺码的合计
        /// </summary>
        /// <param name="sizeCount">尺码个数</param>
        /// <returns></returns>
        private string GetRowSizeStringForCol(int sizeCount, string SizePre, string QuePre, string asName)
        {
            // Builds one SUM per size slot for a pivot; with sizeCount 2, prefixes "B." and "A."
            // and no alias it yields SUM((CASE WHEN B.FieldName='S1' THEN A.Quantity ELSE 0 END))
            // and then the same for S2, each on its own line.
            StringBuilder sb = new StringBuilder();
            for (int i = 1; i <= sizeCount; i++)
            {
                sb.AppendLine();
                // A comma is placed before every item after the first so the list has no trailing
                // comma.
                if (i > 1) { sb.Append(","); }
                sb.Append(string.Format("SUM((CASE WHEN {0}FieldName='S{1}' THEN {2}Quantity ELSE 0 END)) {3}", SizePre, i, QuePre, asName));
            }
            return sb.ToString();
        }

        #region 唯品京准退供单

        /// <summary>
        /// 获取空的退款数据
        /// </summary>
        public DataSet GetJITOnlinRefundEmpty()
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Clear();
                    // Two SELECTs in one batch return two empty tables, giving callers the column
                    // layout of a return header and of its goods rows.
                    sb.AppendLine("SELECT *");
                    sb.AppendLine(" FROM KS2_JItReturnInfo WITH(NOLOCK)");
                    sb.AppendLine(" WHERE 1 = 2");

                    sb.AppendLine("SELECT *");
                    sb.AppendLine(" FROM KS2_JItReturnInfoGoods WITH(NOLOCK)");
                    sb.AppendLine(" WHERE 1 = 2");

                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;

                        DataSet ds = db.ExecuteDataSet(command);
                        ds.Tables[0].TableName = "JItReturnInfo";
                        ds.Tables[1].TableName = "JItReturnInfoGoods";
                        // Copy returns a DataSet holding copies of the two renamed tables,
                        // independent of the one ExecuteDataSet created.
                        return ds.Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(GetJITOnlinRefundEmpty)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取唯品会发货仓库
        /// </summary>
        public DataTable GetAllSendWareHouse()
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Clear();
                    // Distinct, non-empty send warehouse codes, returned in a table named
                    // sendDelivery.
                    sb.AppendLine("SELECT DISTINCT A.SendWareCode");
                    sb.AppendLine(" FROM WPH_VipShopWarehouse A");
                    sb.AppendLine(" WHERE 1 = 1");
                    sb.AppendLine(" AND ISNULL(A.SendWareCode,'')<>''");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(command);
                        ds.Tables[0].TableName = "sendDelivery";
                        return ds.Tables["sendDelivery"];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(GetJITOnlinRefundEmpty)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 保存唯品京准退供单
        /// </summary>
        public void SaveJitRefundOrder(DataSet dsRefundOrder)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            // Expects tables named JItReturnInfo and JItReturnInfoGoods, as produced by
            // GetJITOnlinRefundEmpty; only new returns whose goods are all resolved are inserted.
            DataTable dtJitRefund = dsRefundOrder.Tables["JItReturnInfo"];
            DataTable dtJitRefundGoods = dsRefundOrder.Tables["JItReturnInfoGoods"];
            DataTable dtNotFoundGoods = null;

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtJitRefund);
                    string tbTempGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dtJitRefundGoods);
                    string tbTempRefund = DatabaseService.NewTempTableName();
                    // Both staged tables are probed by ReturnSn in the queries below.
                    Tool.CreateClusteredIndex(db, conn, sb, tbTemp, "ReturnSn");
                    Tool.CreateClusteredIndex(db, conn, sb, tbTempGoods, "ReturnSn");

                    //查询没有查询到货品信息的Barcode
                    sb.Clear();
                    // Barcodes missing goods, color, length or size are collected before saving so
                    // they can be reported after the commit.
                    sb.AppendLine("SELECT DISTINCT A.ReturnSn, A.BarCode");
                    sb.AppendLine(" FROM [" + tbTempGoods + "] A");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine("   AND (ISNULL(A.Goods_no,'')='' OR ISNULL(A.ColorID,'')='' OR ISNULL(A.Long,'')='' OR ISNULL(A.Size,'')='')");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        dtNotFoundGoods = db.ExecuteDataSet(command).Tables[0].Copy();
                    }

                    var tran = conn.BeginTransaction();
                    //查询并创建临时表,获取表里不存在数据且所有商品都有货品信息的退供单数据
                    sb.Clear();
                    // A return is kept only if it is not already stored and every one of its goods
                    // rows is complete; one incomplete row skips the whole return.
                    sb.AppendLine("SELECT A.*");
                    sb.AppendLine(" INTO [" + tbTempRefund + "]");
                    sb.AppendLine(" FROM [" + tbTemp + "] A");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine(" AND NOT EXISTS(SELECT 1 FROM KS2_JItReturnInfo CA WHERE CA.ReturnSn=A.ReturnSn)");
                    sb.AppendLine(" AND NOT EXISTS(SELECT 1 FROM [" + tbTempGoods + "] CA WHERE CA.ReturnSn=A.ReturnSn AND (ISNULL(CA.Goods_no,'')='' OR ISNULL(CA.ColorID,'')='' OR ISNULL(CA.Long,'')='' OR ISNULL(CA.Size,'')=''))");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }
                    //保存退供单信息
                    sb.Clear();
                    sb.AppendLine("INSERT KS2_JItReturnInfo (KSCustomer_ID, VendorID, ReturnSn, WarehouseCode, ReturnType, PayType, Consignee, Country, [State], City, Region, Town, [Address], PostCode, Telephone, Mobile, ToEmail, CcEmail, SelfReference, OutTime, TotalCases, TotalSkus, DownloadTime)");
                    // DownloadTime records when the return was saved.
                    sb.AppendLine(" SELECT A.KSCustomer_ID, A.VendorID, A.ReturnSn, A.WarehouseCode, A.ReturnType, A.PayType, A.Consignee, A.Country, A.[State], A.City, A.Region, A.Town, A.[Address], A.PostCode, A.Telephone, A.Mobile, A.ToEmail, A.CcEmail, A.SelfReference, A.OutTime, A.TotalCases, A.TotalSkus, GETDATE()");
                    sb.AppendLine(" FROM [" + tbTempRefund + "] A");
                    sb.AppendLine(" Where 1=1");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }

                    //保存退供单商品信息
                    sb.Clear();
                    sb.AppendLine("INSERT KS2_JItReturnInfoGoods (AutoID, ReturnSn, VipPoOrderID, Grade, WebGoodsName, BarCode, Goods_no, ColorID, Long, Size, Quantity, UnitPrice, NotTaxPrice, BoxNo)");
                    // Each goods row gets a new GUID as AutoID.
                    sb.AppendLine("SELECT NEWID(), A.ReturnSn, A.VipPoOrderID, A.Grade, A.WebGoodsName, A.BarCode, A.Goods_no, A.ColorID, A.Long, A.Size, A.Quantity, A.UnitPrice, A.NotTaxPrice, A.BoxNo");
                    sb.AppendLine(" FROM [" + tbTempGoods + "] A");
                    sb.AppendLine(" WHERE 1=1");
                    // Goods are inserted only for returns kept above, so returns already stored
                    // receive no additional goods rows.
                    sb.AppendLine(" AND EXISTS(SELECT 1 FROM [" + tbTempRefund + "] CA WHERE A.ReturnSn=CA.ReturnSn)");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
                // The exception is raised after the commit, so complete returns stay saved while
                // the message lists each incomplete return and barcode; the catch below logs it
                // and rethrows.
                if (dtNotFoundGoods != null && dtNotFoundGoods.Rows.Count > 0)
                {
                    sb.Clear();
                    sb.AppendLine("拉取退供单失败，以下条码没有对应货品信息：");
                    foreach (DataRow item in dtNotFoundGoods.Rows)
                    {
                        sb.AppendLine("退供单号：" + ConvertService.ConvertToString(item["ReturnSn"]) + "，条形码：" + ConvertService.ConvertToString(item["BarCode"]));
                    }
                    throw new Exception(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(SaveJitRefundOrder)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 根据子订单号获取线上退款单
        /// <param name="strEOrderGoodsID">订单号</param>
        /// </summary>
        /// <returns></returns>
        public DataTable GetOnlineRefundByEOrderGoodsID(string strEOrderGoodsID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Clear();
                    // Returns the refunds on one sub-order that are still open, excluding CLOSED
                    // or SUCCESS as raw or mapped status; unmapped statuses pass the mapped test.
                    sb.AppendLine(" SELECT A.RefundId,A.EOrderGoodsID,A.EOrderID");
                    sb.AppendLine(" FROM KS2_OnlineRefund A");
                    sb.AppendLine(" INNER JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sb.AppendLine(" LEFT JOIN KS2_OrderGoodsRefundStatusAdd C ON B.PlatformID = C.PlatformID AND A.[Status] = C.MappingID");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine(" AND A.EOrderGoodsID=@EOrderGoodsID");
                    sb.AppendLine(" AND ISNULL(A.[Status],'')<>'CLOSED' AND ISNULL(A.[Status],'')<>'SUCCESS'");
                    sb.AppendLine(" AND ISNULL(C.StatusID,'')<>'CLOSED' AND ISNULL(C.StatusID,'')<>'SUCCESS'");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        db.AddInParameter(command, "EOrderGoodsID", DbType.AnsiString, strEOrderGoodsID);
                        return db.ExecuteDataSet(command).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(GetOnlineRefundByEOrderGoodsID)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 回写线上退款单退款数量
        /// <param name="platformID">平台ID</param>
        /// </summary>
        /// <returns></returns>
        public void UpdateOnlineRefundNum(int platformID)
        {
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbCommand command = null;

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Clear();
                    // Fills Num for refunds still at 0 on channels of the given platform, taking
                    // the quantity of the order line that carries the same RefundID and barcode;
                    // refunds with a nonzero Num are untouched.
                    sb.AppendLine("update a set a.Num = b.Quantity from ( select * from KS2_OnlineRefund ");
                    sb.AppendLine(string.Format("where Num = 0 and KSCustomer_ID in (select KSCustomer_ID from KS2_Customer c where c.PlatformID = {0})",platformID));
                    sb.AppendLine(") a INNER JOIN KS2_RetailOrderGoods b");
                    sb.AppendLine("on a.RefundId = b.RefundID and a.BarCode = b.BarCode");

                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        db.ExecuteNonQuery(command);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_RetailOrderProcess(UpdateOnlineRefundNum)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion

        #region 退货自动响应
        /// <summary>
        /// 保存线上退款单
        /// </summary>
        /// <param name="dtOnlineRefund"></param>
        public void SaveOnlineRefund(DataTable dtOnlineRefund)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand command;
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    string tbTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineRefund);
                    // The update, insert and status steps below all join the staged rows on
                    // RefundId.
                    Tool.CreateClusteredIndex(db, conn, sb, tbTemp, "RefundId");
                    // Upsert, order-line status and express-number propagation commit or fail
                    // together.
                    var tran = conn.BeginTransaction();

                    #region 更新线上退款单

                    sb.Length = 0;
                    // Existing refunds refresh only the listed columns; values such as Reason,
                    // Barcode and the buyer fields keep what was stored first.
                    sb.AppendLine("UPDATE [KS2_OnlineRefund] SET Status = B.Status, CompanyName = B.CompanyName, ExpressNo = B.ExpressNo, LogisticsID = B.LogisticsID");
                    sb.AppendLine(" ,GoodReturnTime=B.GoodReturnTime,GoodStatus=B.GoodStatus,HasGoodReturn=B.HasGoodReturn,RefundFee=B.RefundFee,Num=B.Num");
                    sb.AppendLine(",Created=B.Created, Modified=B.Modified, EOrderID=B.EOrderID, EOrderGoodsID=B.EOrderGoodsID");
                    sb.AppendLine(" FROM [KS2_OnlineRefund] A");
                    sb.AppendLine(" INNER JOIN [" + tbTemp + "] B ON A.RefundId = B.RefundId");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    // Refunds not yet stored are inserted with the current time as DownloadTime.
                    sb.AppendLine("INSERT INTO [KS2_OnlineRefund](RefundId, EOrderID, EOrderGoodsID, [Status], Created, Modified, Barcode, Num, Numiid, SkuId");
                    sb.AppendLine("    , RefundFee, RefundPhase, RefundVersion, CompanyName, ExpressNo, LogisticsID, Reason, [Description], AlipayNo, BuyerNo, SellerNick, Cs_status");
                    sb.AppendLine("    , GoodReturnTime, GoodStatus, HasGoodReturn, OrderStatus, Payment, Price, TotalFee, ShippingType, KSCustomer_ID, DownloadTime");
                    sb.AppendLine("    , IsUpdateExpressNo,StoreID,BuyerOpenId)");
                    // A blank barcode is taken from an order line with the same sub-order ID; TOP
                    // 1 without ORDER BY picks any one if several exist.
                    sb.AppendLine("SELECT A.RefundId, A.EOrderID, A.EOrderGoodsID, A.[Status], A.Created, A.Modified, CASE WHEN ISNULL(A.Barcode,'')='' THEN (SELECT TOP 1 CA.Barcode FROM KS2_RetailOrderGoods CA WHERE A.EOrderGoodsID=CA.EOrderGoodsID) ELSE A.Barcode END, A.Num, A.Numiid, A.SkuId");
                    sb.AppendLine("    , A.RefundFee, A.RefundPhase, A.RefundVersion, A.CompanyName, A.ExpressNo, A.LogisticsID, A.Reason, A.[Description], A.AlipayNo, A.BuyerNo, A.SellerNick, A.Cs_status");
                    sb.AppendLine("    , A.GoodReturnTime, A.GoodStatus, A.HasGoodReturn, A.OrderStatus, A.Payment, A.Price, A.TotalFee, A.ShippingType, A.KSCustomer_ID, GETDATE()");
                    // IsUpdateExpressNo starts at 0 so UpdateReturnExpressNo will consider the new
                    // refund.
                    sb.AppendLine("    , 0 IsUpdateExpressNo,StoreID,BuyerOpenId");
                    sb.AppendLine("  FROM [" + tbTemp + "] A");
                    sb.AppendLine(" WHERE NOT EXISTS (SELECT 1 FROM [KS2_OnlineRefund] CA");
                    sb.AppendLine("              WHERE CA.RefundId = A.RefundId)");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }
                    #endregion

                    #region 更新线上退款单

                    sb.Length = 0;
                    // The raw status is copied onto matching order lines only when it is
                    // WAIT_SELLER_AGREE, SUCCESS or CLOSED.
                    sb.AppendLine(" UPDATE A SET A.RefundStatus = C.[Status]");
                    sb.AppendLine(" FROM KS2_RetailOrderGoods A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine(" INNER JOIN KS2_OnlineRefund C ON A.EOrderGoodsID = C.EOrderGoodsID AND B.KSCustomer_ID = C.KSCustomer_ID");
                    sb.AppendLine(" INNER JOIN [" + tbTemp + "] TA ON C.RefundId = TA.RefundId");
                    sb.AppendLine(" WHERE C.[Status] IN ('WAIT_SELLER_AGREE', 'SUCCESS', 'CLOSED')");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    // Runs after the raw-status step, so where a platform status maps to one of
                    // the three unified values the mapped value is what remains; this step also
                    // requires the order's EOrderID to match.
                    sb.AppendLine(" UPDATE A SET A.RefundStatus = D.[StatusID]");
                    sb.AppendLine(" FROM KS2_RetailOrderGoods A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder B ON A.RetailOrderID = B.RetailOrderID");
                    sb.AppendLine(" INNER JOIN KS2_OnlineRefund C ON A.EOrderGoodsID = C.EOrderGoodsID AND B.EOrderID=C.EOrderID AND B.KSCustomer_ID = C.KSCustomer_ID");
                    sb.AppendLine(" INNER JOIN KS2_OrderGoodsRefundStatusAdd D ON D.PlatformID = B.PlatformID AND  C.[Status] = D.MappingID");
                    sb.AppendLine(" INNER JOIN [" + tbTemp + "] TA ON C.RefundId = TA.RefundId");
                    sb.AppendLine(" WHERE D.StatusID IN ('WAIT_SELLER_AGREE', 'SUCCESS', 'CLOSED') ");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }
                    // Called with the same transaction and staged refunds, so express numbers are
                    // propagated only if the whole save commits.
                    UpdateReturnExpressNo(db, conn, tran, tbTemp);
                    #endregion

                    tran.Commit();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(SaveOnlineRefund)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 退货物流单号回写通知单
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <param name="tbOlineRefundTemp"></param>
        public void UpdateReturnExpressNo(Database db, DbConnection conn, DbTransaction tran, string tbOlineRefundTemp)
        {
            // Must run inside the caller's open transaction and needs a staged table with a
            // RefundId column; it collects refund-to-notice links, writes the carrier and express
            // number onto notices, applications and order lines, and flags the refunds as
            // propagated.
            StringBuilder sb = new StringBuilder();
            try
            {
                string tbUpdateRenotice = DatabaseService.NewTempTableName();
                sb.Length = 0;
                sb.AppendLine("SELECT A.RefundId,RA.RenoticeID, KRG.RetailOrderID,KRG.AutoID,A.CompanyName,A.ExpressNo,A.LogisticsID");
                sb.AppendLine("INTO [" + tbUpdateRenotice + "]");
                sb.AppendLine("FROM KS2_OnlineRefund A");
                // A refund without a sub-order ID reaches only the order line that was saved with it.
                sb.AppendLine("INNER JOIN KS2_RetailOrderGoods KRG ON KRG.EOrderGoodsID=A.EOrderGoodsID AND (ISNULL(A.EOrderGoodsID,'') <> '' OR KRG.RefundID = A.RefundId)");
                sb.AppendLine("INNER JOIN KS2_RenoticeApplyGoods RAG ON RAG.KSAutoID=KRG.AutoID");
                sb.AppendLine("INNER JOIN KS2_RenoticeApply RA ON RA.RenoticeApplyID=RAG.RenoticeApplyID");
                sb.AppendLine("INNER JOIN [" + tbOlineRefundTemp + "] TA ON A.RefundId = TA.RefundId");
                // Only refunds with a carrier or express number that have not been propagated
                // before are collected.
                sb.AppendLine("WHERE (ISNULL(A.CompanyName,'') <> '' OR ISNULL(A.ExpressNo,'') <> '')");
                sb.AppendLine("AND ISNULL(A.IsUpdateExpressNo,0) = 0");
                // Refunds whose sub-order has an exchange in any status other than 换货关闭 are left
                // alone.
                sb.AppendLine("AND NOT EXISTS(SELECT 1 FROM KS2_OnlineExchange CA WHERE CA.BizOrderID = A.EOrderGoodsID AND CA.[Status] <> '换货关闭')");
                using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    command.Transaction = tran;
                    command.ExecuteNonQuery();
                }
                //创建索引
                Tool.CreateIndex(db, conn, tran, sb, tbUpdateRenotice, "RenoticeID");
                Tool.CreateIndex(db, conn, tran, sb, tbUpdateRenotice, "AutoID");
                Tool.CreateIndex(db, conn, tran, sb, tbUpdateRenotice, "RefundId");

                sb.Length = 0;
                // Appends "，carrier，number" to the notice remark and sets Manual_ID to the express
                // number; remark "R" with carrier "C" and number "N" becomes "R，C，N", and MAX
                // picks one value per notice when several refunds share it.
                sb.AppendLine("UPDATE Renotice SET Remark =CAST(A.Remark AS VARCHAR(MAX)) + '，' + ISNULL(B.CompanyName,'') + '，' + ISNULL(B.ExpressNo,'')");
                sb.AppendLine(",Manual_ID=B.ExpressNo");
                sb.AppendLine("FROM Renotice A");
                sb.AppendLine("INNER JOIN (SELECT RenoticeID,MAX(CompanyName) CompanyName,MAX(ExpressNo) ExpressNo FROM [" + tbUpdateRenotice + "] GROUP BY RenoticeID) B ON A.RenoticeID = B.RenoticeID");
                // The NOT LIKE guard stops a second run from appending the same suffix again; a
                // NULL remark makes the test unknown, so such notices are left unchanged.
                sb.AppendLine("WHERE A.Remark NOT LIKE '%，' + ISNULL(B.CompanyName,'') + '，' + ISNULL(B.ExpressNo,'')");
                using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    command.Transaction = tran;
                    command.ExecuteNonQuery();
                }

                sb.Length = 0;
                // The application's express number is filled only when empty.
                sb.AppendLine("UPDATE KS2_RenoticeApply SET ReturnExpressNo=B.ExpressNo");
                sb.AppendLine("FROM KS2_RenoticeApply A");
                sb.AppendLine("INNER JOIN [" + tbUpdateRenotice + "] B ON A.RenoticeID = B.RenoticeID");
                sb.AppendLine("WHERE ISNULL(A.ReturnExpressNo,'') = ''");
                using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    command.Transaction = tran;
                    command.ExecuteNonQuery();
                }

                sb.Length = 0;
                // When either field is empty both are overwritten from the refund.
                sb.AppendLine("UPDATE KS2_RetailOrderGoods SET ReturnExpressNo=B.ExpressNo,ReturnLogisticsName=B.CompanyName");
                sb.AppendLine("FROM KS2_RetailOrderGoods A");
                sb.AppendLine("INNER JOIN [" + tbUpdateRenotice + "] B ON A.AutoID = B.AutoID");
                sb.AppendLine("WHERE ISNULL(A.ReturnExpressNo,'') = '' OR ISNULL(A.ReturnLogisticsName,'') = ''");
                using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    command.Transaction = tran;
                    command.ExecuteNonQuery();
                }

                sb.Length = 0;
                // Flagged refunds are skipped by later calls through the IsUpdateExpressNo test
                // above.
                sb.AppendLine("UPDATE KS2_OnlineRefund SET IsUpdateExpressNo = 1");
                sb.AppendLine("FROM KS2_OnlineRefund A");
                sb.AppendLine("WHERE EXISTS(SELECT 1 FROM [" + tbUpdateRenotice + "] CA WHERE CA.RefundId = A.RefundId) ");
                using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                {
                    command.Connection = conn;
                    command.Transaction = tran;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OlineRefund(UpdateReturnExpressNo)", ex, sb.ToString());
                // Rethrows after logging so the caller's catch runs and its commit is never
                // reached.
                throw;
            }
        }

        /// <summary>
        /// 从订单商品取换货申请单(更改状态状态：买家已退货，待收货)
        /// <param name="strEOrderGoodsID">订单商品号</param>
        /// </summary>
        /// <returns></returns>
        public DataTable GetOnlineExchangeByEOrderGoodsID(string strEOrderGoodsID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Clear();
                    // Returns exchanges on one sub-order whose status is 买家已退货，待收货, excluding rows
                    // whose NewExchangeRepair is set to a nonzero value.
                    sb.AppendLine(" SELECT A.DisputeID,A.BizOrderID AS EOrderGoodsID");
                    sb.AppendLine(" FROM KS2_OnlineExchange A");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine(" AND ISNULL(A.NewExchangeRepair,0) = 0");
                    sb.AppendLine(" AND A.BizOrderID=@EOrderGoodsID");
                    sb.AppendLine(" AND ISNULL(A.[Status],'') = '买家已退货，待收货' ");  
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        db.AddInParameter(command, "EOrderGoodsID", DbType.AnsiString, strEOrderGoodsID);
                        return db.ExecuteDataSet(command).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(GetOnlineRefundByEOrderGoodsID)", ex, sb.ToString());
                throw ex;
            }
        }


        #endregion

        #region 京东线上订单明细

        /// <summary>
        /// 京东收销退明细
        /// <param name="strEOrderID">订单号</param>
        /// 
        /// </summary>
        /// <returns></returns>
        public DataTable JingDongConfirmReturnDataByEOrderID(string strEOrderID, string strBarcode)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Clear();
                    // Returns the refunds of an order and barcode that are in one of three waiting
                    // statuses.
                    sb.AppendLine(" SELECT A.RefundId,A.EOrderID");
                    sb.AppendLine(" FROM KS2_OnlineRefund A");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine("     AND A.EOrderID=@EOrderID AND A.Barcode = @Barcode");
                    sb.AppendLine("     AND A.[Status] IN ('WAIT_SELLER_AGREE', '待收货', '待用户确认' )");

                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        db.AddInParameter(command, "EOrderID", DbType.AnsiString, strEOrderID);
                        db.AddInParameter(command, "Barcode", DbType.AnsiString, strBarcode);
                        return db.ExecuteDataSet(command).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(GetOnlineRefundByEOrderGoodsID)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion

        #region 是否可用线上原订单退款数量

        /// <summary>
        /// 以原订单数量为准（不要退回数量）
        /// </summary>
        /// <returns></returns>
        public DataTable UpdateOnlineRefundByOriginalOrder(DataTable dtOnlineRefund)
        {
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    // Only the staged copy is modified; KS2_OnlineRefund is not written, and the
                    // adjusted rows are returned to the caller.
                    string tbTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineRefund);

                    Tool.CreateIndex(db, conn, sb, tbTemp, "EOrderID");
                    Tool.CreateIndex(db, conn, sb, tbTemp, "EOrderGoodsID");

                    sb.Clear();
                    // Rows with Num NULL or 0 take the order line's quantity when a goods return
                    // is flagged, and always take its TotalFee and DiscountPrice; a return-flagged
                    // row with Num 0 on a line of 2 at 40.00, total 80.00, becomes Num 2,
                    // RefundFee 80.00, Price 40.00.
                    sb.AppendLine("UPDATE A SET A.Num = CASE WHEN A.HasGoodReturn = 1 THEN C.Quantity ELSE A.Num END, A.RefundFee = C.TotalFee, A.Price = C.DiscountPrice ");
                    sb.AppendLine("FROM [" + tbTemp + "] A ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder B ON B.EOrderID = A.EOrderID ");
                    sb.AppendLine("INNER JOIN KS2_RetailOrderGoods C ON B.RetailOrderID = C.RetailOrderID AND A.EOrderGoodsID = C.EOrderGoodsID ");
                    sb.AppendLine("WHERE ISNULL(A.Num,0) = 0 ");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        db.ExecuteNonQuery(command);
                    }

                    sb.Clear();
                    // Every staged row comes back, changed or not, with the columns the temp table
                    // was created with.
                    sb.AppendLine("SELECT * FROM [" + tbTemp + "] A ");
                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(command);
                        return ds.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(UpdateOnlineRefundByOriginalOrder)", ex, sb.ToString());
                throw ex;
            }
        }

        #endregion

        #region 自动退货处理

        /// <summary>
        /// 保存线上退款单
        /// </summary>
        /// <param name="dtOnlineRefund"></param>
        public void SaveApiOnlineRefund(DataTable dtOnlineRefund)
        {

            // Upserts refunds received through the API, whose rows use OrderID, SubOrderId,
            // RefundStatus, RefundType, RefundPrice, RefundTime and LogisticsName, then updates
            // order lines, express numbers and the KS2_OnlineRefundInfo copy in one transaction.
            Database db = DatabaseService.NewDatabase();
            DbCommand command;
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineRefund);
                    Tool.CreateClusteredIndex(db, conn, sb, tbTemp, "RefundId");
                    var tran = conn.BeginTransaction();

                    #region 更新线上退款单

                    sb.Length = 0;
                    sb.AppendLine("UPDATE [KS2_OnlineRefund] SET [Status] = B.[RefundStatus], CompanyName = B.LogisticsName, ExpressNo = B.ExpressNo");
                    // RefundType 2 means no goods return; any other value, including NULL, marks a
                    // goods return.
                    sb.AppendLine(" , HasGoodReturn = CASE WHEN B.RefundType = 2 THEN 0 ELSE 1 END");
                    // The refund amount is quantity times unit refund with NULLs treated as 0, so
                    // 2 at 49.50 gives 99.00.
                    sb.AppendLine(" , RefundFee = ISNULL(B.Quantity, 0) * ISNULL(B.RefundPrice, 0), Num = B.Quantity");
                    sb.AppendLine(" , Created = B.RefundTime, Modified = GETDATE()");
                    sb.AppendLine(" , EOrderID = B.OrderID, EOrderGoodsID = B.SubOrderId");
                    sb.AppendLine(" FROM [KS2_OnlineRefund] A");
                    sb.AppendLine(" INNER JOIN [" + tbTemp + "] B ON A.RefundId = B.RefundId");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }

                    sb.Length = 0;
                    sb.AppendLine("INSERT INTO [KS2_OnlineRefund] (RefundId, EOrderID, EOrderGoodsID, [Status], Created, Modified, Barcode, Num, SkuId");
                    sb.AppendLine("                                , RefundFee, CompanyName, ExpressNo, Reason, HasGoodReturn, KSCustomer_ID, DownloadTime, IsUpdateExpressNo");
                    sb.AppendLine("                                )");
                    // The barcode comes from SkuId, or from an order line on the same sub-order
                    // when SkuId is empty; new rows take RefundTime as both Created and Modified.
                    sb.AppendLine("SELECT A.RefundId, A.OrderID, A.SubOrderId, A.[RefundStatus], A.RefundTime, A.RefundTime, CASE WHEN ISNULL(A.SkuId, '') = '' THEN (SELECT TOP 1 CA.BarCode FROM KS2_RetailOrderGoods CA WHERE A.SubOrderId = CA.EOrderGoodsID) ELSE A.SkuID END, A.Quantity, A.SkuId");
                    sb.AppendLine("    , ISNULL(A.Quantity, 0) * ISNULL(A.RefundPrice, 0), A.LogisticsName, A.ExpressNo, A.RefundReason, CASE WHEN A.RefundType = 2 THEN 0 ELSE 1 END, A.KSCustomer_ID, GETDATE(), 0 IsUpdateExpressNo");
                    sb.AppendLine("FROM [" + tbTemp + "] A");
                    sb.AppendLine("WHERE NOT EXISTS (SELECT 1 FROM [KS2_OnlineRefund] CA WHERE CA.RefundId = A.RefundId)");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }
                    #endregion

                    #region 更新线上退款单
                    sb.Length = 0;
                    // Input rows with a sub-order ID update the order lines linked through the
                    // stored refund's EOrderGoodsID.
                    sb.AppendLine("UPDATE A SET RefundID = B.RefundId, RefundStatus = B.RefundStatus, RefundReason = B.RefundReason, RefundAmount = ISNULL(B.Quantity, 0) * ISNULL(B.RefundPrice, 0), RefundApplyTime = B.RefundTime, HasGoodsReturn = CASE WHEN B.RefundType = 2 THEN 0 ELSE 1 END");
                    sb.AppendLine(" FROM [KS2_RetailOrderGoods] A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder K ON A.RetailOrderID = K.RetailOrderID ");
                    sb.AppendLine(" INNER JOIN KS2_OnlineRefund C ON A.EOrderGoodsID = C.EOrderGoodsID AND K.KSCustomer_ID = C.KSCustomer_ID");
                    sb.AppendLine(" INNER JOIN [" + tbTemp + "] B ON C.RefundId = B.RefundId");
                    sb.AppendLine(" WHERE ISNULL(B.SubOrderId,'') <> '' ");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }

                    // 处理一品多件没有subOrderID情况
                    sb.Length = 0;
                    sb.AppendLine("UPDATE A SET RefundID = B.RefundId, RefundStatus = B.RefundStatus, RefundReason = B.RefundReason, RefundAmount = ISNULL(B.Quantity, 0) * ISNULL(B.RefundPrice, 0), RefundApplyTime = B.RefundTime, HasGoodsReturn = CASE WHEN B.RefundType = 2 THEN 0 ELSE 1 END");
                    sb.AppendLine(" FROM [KS2_RetailOrderGoods] A");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder K ON A.RetailOrderID = K.RetailOrderID ");
                    sb.AppendLine(" INNER JOIN KS2_OnlineRefund C ON A.EOrderGoodsID = C.EOrderGoodsID AND K.KSCustomer_ID = C.KSCustomer_ID");
                    sb.AppendLine(" INNER JOIN [" + tbTemp + "] B ON C.RefundId = B.RefundId");
                    // Rows without a sub-order ID are applied only for platforms 2, 38, 39 and 43,
                    // and only when they carry a SKU. The join still goes through the stored
                    // refund's EOrderGoodsID, and the line must be of the refund's order and SKU.
                    sb.AppendLine(" WHERE ISNULL(B.SubOrderId,'') = '' AND ISNULL(B.SkuId,'') <> '' AND K.PlatformID IN (2,38,39,43) AND K.EOrderID = B.OrderID AND A.BarCode = B.SkuId ");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }
                    // Express numbers are propagated with the same transaction and staged rows.
                    UpdateReturnExpressNo(db, conn, tran, tbTemp);

                    #endregion

                    #region 历史一品多件(线上退款单)
                    sb.Clear();
                    // New refunds are first inserted into KS2_OnlineRefundInfo, then every staged
                    // refund overwrites its stored copy, including the rows just inserted.
                    sb.AppendLine("INSERT INTO  KS2_OnlineRefundInfo ( ");
                    sb.AppendLine("      OrderID, RefundTime, RefundType, RefundStatus, RefundReason ");
                    sb.AppendLine("     , ShopID, StoreCode, BusinessModel, SourcePlatformCode, LogisticsName, LogisticsCode, ExpressNo ");
                    sb.AppendLine("     , PreRefundID, RefundCode, RefundID, SubOrderID, SkuID, WebBarcodeNum, Quantity ");
                    sb.AppendLine("     , RefundPrice, ReceiverZip, ReceiverCountry, ReceiverState, ReceiverCity, ReceiverDistrict, ReceiverStreet, ReceiverAddress, ReceiverName, ReceiverMobile, ReceiverPhone ");
                    sb.AppendLine("     , SendZip, SendCountry, SendState, SendCity, SendDistrict, SendStreet, SendAddress, SendName, SendMobile, SendPhone ");
                    sb.AppendLine("     , OutBizId ");
                    sb.AppendLine("     )");
                    sb.AppendLine("SELECT OrderID, RefundTime, RefundType, RefundStatus, RefundReason ");
                    sb.AppendLine("     , ShopID, StoreCode, BusinessModel, SourcePlatformCode, LogisticsName, LogisticsCode, ExpressNo ");
                    sb.AppendLine("     , PreRefundID, RefundCode, RefundID, SubOrderID, SkuID, WebBarcodeNum, Quantity ");
                    sb.AppendLine("     , RefundPrice, ReceiverZip, ReceiverCountry, ReceiverState, ReceiverCity, ReceiverDistrict, ReceiverStreet, ReceiverAddress, ReceiverName, ReceiverMobile, ReceiverPhone ");
                    sb.AppendLine("     , SendZip, SendCountry, SendState, SendCity, SendDistrict, SendStreet, SendAddress, SendName, SendMobile, SendPhone ");
                    sb.AppendLine("     , OutBizId ");
                    sb.AppendLine(" FROM [" + tbTemp + "] a");
                    sb.AppendLine(" WHERE 1 = 1 ");
                    sb.AppendLine("     AND NOT EXISTS (SELECT 1 FROM KS2_OnlineRefundInfo ca WHERE ca.RefundId = a.RefundId)");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }

                    sb.Clear();
                    sb.AppendLine("UPDATE a SET OrderID = b.OrderID, RefundTime = b.RefundTime, RefundType = b.RefundType, RefundStatus = b.RefundStatus, RefundReason = b.RefundReason ");
                    sb.AppendLine("     , ShopID = b.ShopID, StoreCode = b.StoreCode, BusinessModel = b.BusinessModel, SourcePlatformCode = b.SourcePlatformCode, LogisticsName = b.LogisticsName, LogisticsCode = b.LogisticsCode, ExpressNo = b.ExpressNo ");
                    sb.AppendLine("     , PreRefundID = b.PreRefundID, RefundCode = b.RefundCode, RefundID = b.RefundID, SubOrderID = b.SubOrderID, SkuID = b.SkuID, WebBarcodeNum = b.WebBarcodeNum, Quantity = b.Quantity ");
                    sb.AppendLine("     , RefundPrice = b.RefundPrice, ReceiverZip = b.ReceiverZip, ReceiverCountry = b.ReceiverCountry, ReceiverState = b.ReceiverState, ReceiverCity = b.ReceiverCity, ReceiverDistrict = b.ReceiverDistrict, ReceiverStreet = b.ReceiverStreet, ReceiverAddress = b.ReceiverAddress, ReceiverName = b.ReceiverName, ReceiverMobile = b.ReceiverMobile, ReceiverPhone = b.ReceiverPhone ");
                    sb.AppendLine("     , SendZip = b.SendZip, SendCountry = b.SendCountry, SendState = b.SendState, SendCity = b.SendCity, SendDistrict = b.SendDistrict, SendStreet = b.SendStreet, SendAddress = b.SendAddress, SendName = b.SendName, SendMobile = b.SendMobile, SendPhone = b.SendPhone ");
                    sb.AppendLine("     , OutBizId = b.OutBizId ");
                    sb.AppendLine(" FROM KS2_OnlineRefundInfo a");
                    sb.AppendLine("     INNER JOIN [" + tbTemp + "] b ON a.RefundId = b.RefundId");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        command.ExecuteNonQuery();
                    }

                    #endregion

                    tran.Commit();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(SaveOnlineRefund)", ex, sb.ToString());
                throw ex;
            }
        }

        #endregion
        #region 抓取线上退款单

        /// <summary>
        /// 锁定要处理的线上退款单并返回要处理的退款单
        /// </summary>
        public DataTable LockOrderProcessStatus(DataTable dtRefund, ref string processID)
        {
            // Claims refund rows for one caller by stamping a new GUID and a ten-minute lease, and
            // returns only the staged rows this call now owns.
            Database db = DatabaseService.NewDatabase();
            DbCommand command = null;
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    //虚拟表
                    string tbTemp = DatabaseService.DataTableToSqlTmpTable(db, conn, dtRefund);
                    Tool.CreateClusteredIndex(db, conn, sb, tbTemp, "RefundId");

                    // A new GUID per call is handed back through the ref parameter so the caller
                    // can release exactly these rows.
                    processID = Guid.NewGuid().ToString();

                    sb.Clear();
                    sb.AppendLine("UPDATE A");
                    sb.AppendLine(" SET A.ProcessLockUser=@ProcessLockUser");
                    // The lease ends ten minutes after the claim.
                    sb.AppendLine(" , A.SortingOccupyTime=DATEADD(MINUTE,10,GETDATE())");
                    sb.AppendLine(" FROM KS2_OnlineRefund A");
                    sb.AppendLine(" INNER JOIN [" + tbTemp + "] CA ON A.RefundId=CA.RefundId");
                    sb.AppendLine(" WHERE 1=1");
                    // A row is claimed when unowned or when its lease has expired; the test and
                    // the write happen in one UPDATE per row, so two concurrent calls cannot both
                    // claim it.
                    sb.AppendLine(" AND (ISNULL(A.ProcessLockUser,'')='' OR GETDATE()>A.SortingOccupyTime)");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        db.AddInParameter(command, "ProcessLockUser", DbType.AnsiString, processID);
                        command.ExecuteNonQuery();
                    }

                    sb.Clear();
                    // Staged rows held by someone else, or absent from KS2_OnlineRefund, are left
                    // out.
                    sb.AppendLine(" SELECT A.*");
                    sb.AppendLine(" FROM [" + tbTemp + "] A");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine("   AND EXISTS(SELECT 1 FROM KS2_OnlineRefund CA WHERE A.RefundId=CA.RefundId AND CA.ProcessLockUser=@ProcessLockUser)");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        db.AddInParameter(command, "ProcessLockUser", DbType.AnsiString, processID);
                        return db.ExecuteDataSet(command).Tables[0].Copy();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(LockOrderProcessStatus)", ex, sb.ToString());
                throw ex;
            }
        }
        /// <summary>
        ///释放线上退款单
        /// </summary>
        public void UnLockOrderProcessStatus(string strProcessID)
        {
            // Clears owner and lease on every row claimed under this GUID.
            Database db = DatabaseService.NewDatabase();
            DbCommand command = null;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Clear();
                    sb.AppendLine("UPDATE KS2_OnlineRefund");
                    sb.AppendLine(" SET ProcessLockUser=''");
                    sb.AppendLine(" ,SortingOccupyTime=NULL");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine(" AND ProcessLockUser=@ProcessLockUser");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        db.AddInParameter(command, "ProcessLockUser", DbType.AnsiString, strProcessID);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the rows stay locked until their lease
                // expires and a later claim takes them.
                Log.Instance.SaveLog("KS2_OnlineRefund(UnLockOrderProcessStatus)", ex, sb.ToString());
            }
        }
        #endregion
        #region 自动退货处理

        /// <summary>
        /// 获取退款订单详细信息
        /// </summary>
        /// <param name="refundId"></param>
        /// <returns></returns>
        public DataTable GetAutoReturnOnlinRefundByRefundId(string refundId)
        {
            // Returns one unprocessed refund with goods attributes resolved from its barcode and
            // channel settings; a refund already processed, without a barcode, or with a barcode
            // missing from the Barcode table yields an empty table.
            Database db = DatabaseService.NewDatabase();
            DbCommand command;
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbTemp = DatabaseService.NewTempTableName();
                    sb.Clear();

                    sb.AppendLine("SELECT A.RefundId, A.EOrderID, A.EOrderGoodsID, A.Status, A.Created, A.Modified, A.Barcode, A.Num, A.Numiid, A.SkuId");
                    sb.AppendLine(", A.RefundFee, A.RefundPhase, A.RefundVersion, A.CompanyName, A.ExpressNo, A.LogisticsID, A.Reason, A.Description, A.AlipayNo, A.BuyerNo, A.SellerNick, A.Cs_status");
                    sb.AppendLine(", A.GoodReturnTime, A.GoodStatus, A.HasGoodReturn, A.OrderStatus, A.Payment, A.Price, A.TotalFee, A.ShippingType, A.KSCustomer_ID, B.Customer_ID");
                    // OriginalNum keeps the downloaded quantity beside Num.
                    sb.AppendLine(", B.PlatformID, B.ReturnWarehouse, C.Goods_no, C.ColorID, C.Long, C.Size, A.Num OriginalNum, A.StoreID");
                    sb.AppendLine("INTO [" + tbTemp + "]");
                    sb.AppendLine("FROM KS2_OnlineRefund A");
                    sb.AppendLine("INNER JOIN KS2_Customer B ON A.KSCustomer_ID = B.KSCustomer_ID");
                    sb.AppendLine("INNER JOIN Barcode C ON A.Barcode = C.Barcode");
                    sb.AppendLine("WHERE 1 = 1");
                    sb.AppendLine("AND ISNULL(A.OperatorStatus,0) = 0 AND ISNULL(A.Barcode,'') <>''");
                    sb.AppendLine("AND A.RefundId = @RefundId ");

                    command = db.GetSqlStringCommand(sb.ToString());
                    command.Connection = conn;
                    // The ID is trimmed before use, so a null refundId throws before any query
                    // runs.
                    db.AddInParameter(command, "RefundId", DbType.AnsiString, refundId.Trim());
                    command.ExecuteNonQuery();

                    // 防止ApiOrder取店仓出错的问题。
                    sb.Clear();
                    sb.AppendLine("UPDATE A SET StoreID = B.OnlineArea_ID");
                    sb.AppendLine("FROM [" + tbTemp + "] A");
                    sb.AppendLine("INNER JOIN KS2_RetailOrder B ON A.KSCustomer_ID = B.KSCustomer_ID AND A.EOrderID = B.EOrderID");
                    // Only an empty StoreID is filled, and only from an order that has an
                    // OnlineArea_ID.
                    sb.AppendLine("WHERE ISNULL(A.StoreID,'') = '' AND ISNULL(B.OnlineArea_ID,'') <> '' ");

                    command = db.GetSqlStringCommand(sb.ToString());
                    command.Connection = conn;
                    command.ExecuteNonQuery();

                    sb.Clear();
                    sb.AppendLine("SELECT * FROM [" + tbTemp + "]");
                    command = db.GetSqlStringCommand(sb.ToString());
                    command.Connection = conn;
                    DataSet ds = db.ExecuteDataSet(command);
                    return ds.Tables[0];
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(GetAutoReturnOnlinRefundByRefundId)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 获取仓库信息
        /// </summary>
        /// <param name="ksCustomer_ID">销售渠道ID</param>
        /// <param name="shopID">店仓ID</param>
        /// <returns></returns>
        public DataTable GetStoreInfo(string ksCustomer_ID, string shopID)
        {
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DataTable dt = null;

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sb.Clear();
                    // Returns at most one row: the store's head-store flag with its bound range of
                    // type 1, or NULLs for the range columns when none is bound; an unknown store
                    // gives an empty table.
                    sb.AppendLine(" SELECT top 1 A.IsHeadStore,B.* ");
                    sb.AppendLine(" FROM KS2_StoreInfo A");
                    sb.AppendLine(" LEFT JOIN  KS2_StoreStockRange B ON A.KSCustomer_ID=B.KSCustomer_ID AND A.StoreID=B.StoreID AND ISNULL(B.IsBind,0) = 1 AND B.[Type]=1");
                    sb.AppendLine(" WHERE 1=1");
                    sb.AppendLine(" AND  A.KSCustomer_ID=@KSCustomer_ID AND A.StoreID=@StoreID");

                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        db.AddInParameter(command, "ksCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.AddInParameter(command, "StoreID", DbType.AnsiString, shopID);
                        dt = db.ExecuteDataSet(command).Tables[0].Copy();
                    }
                }
                return dt;
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(GetStoreInfo)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 保存线上退款单
        /// </summary>
        /// <param name="dtOnlineRefundLog"></param>
        public bool SaveOnlineRefundLog(DataTable dtOnlineRefundLog)
        {
            // Records the outcome of automatic return processing; the input must carry RefundId,
            // RenoticeID, RetailOrderID, AutoID, Num and the success flag column Scuccess, and
            // only rows with that flag at 1 have any effect.
            Database db = DatabaseService.NewDatabase();
            DbCommand command;
            StringBuilder sb = new StringBuilder();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    string tbRefundLog = DatabaseService.DataTableToSqlTmpTable(db, conn, dtOnlineRefundLog);
                    var tran = conn.BeginTransaction();
                    #region 更新线上退款单

                    sb.Length = 0;
                    // Successful order lines are marked as having a goods return.
                    sb.AppendLine("UPDATE [KS2_RetailOrderGoods] SET HasGoodsReturn = 1");
                    sb.AppendLine(" FROM [KS2_RetailOrderGoods] A");
                    sb.AppendLine(" INNER JOIN [" + tbRefundLog + "] B ON A.AutoID = B.AutoID");
                    sb.AppendLine(" WHERE B.Scuccess = 1");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        db.ExecuteNonQuery(command);
                    }

                    sb.Length = 0;
                    sb.AppendLine("UPDATE [KS2_OnlineRefund] SET OperatorStatus = 1, OperatorTime = GETDATE()");
                    // A refund whose express number is non-empty is flagged as propagated; LEN of
                    // NULL is NULL, so a missing number leaves the flag 0.
                    sb.AppendLine(" ,IsUpdateExpressNo = CASE WHEN LEN(A.ExpressNo) > 0 THEN 1 ELSE 0 END");
                    sb.AppendLine(" FROM [KS2_OnlineRefund] A");
                    sb.AppendLine(" INNER JOIN [" + tbRefundLog + "] B ON A.RefundId = B.RefundId");
                    sb.AppendLine(" WHERE B.Scuccess = 1");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        db.ExecuteNonQuery(command);
                    }

                    sb.Length = 0;
                    // Each successful row is logged with the current time.
                    sb.AppendLine("INSERT INTO [KS2_OnlineRefundLog](RefundId, RenoticeID, RetailOrderID, AutoID, Num, UpdateTime)");
                    sb.AppendLine("SELECT RefundId, RenoticeID, RetailOrderID, AutoID, Num, GETDATE()");
                    sb.AppendLine("  FROM [" + tbRefundLog + "] A");
                    sb.AppendLine(" WHERE Scuccess = 1");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        db.ExecuteNonQuery(command);
                    }

                    sb.Length = 0;
                    sb.AppendLine("UPDATE [KS2_RetailOrderGoods] SET RefundApplyTime = C.Created ");
                    sb.AppendLine(" FROM [KS2_RetailOrderGoods] A");
                    sb.AppendLine(" INNER JOIN [" + tbRefundLog + "] B ON A.AutoID = B.AutoID");
                    sb.AppendLine(" INNER JOIN KS2_OnlineRefund C ON B.RefundId = C.RefundId");
                    // The apply time is filled from the refund's Created only when still empty.
                    sb.AppendLine(" WHERE B.Scuccess = 1 AND A.RefundApplyTime IS NULL ");
                    using (command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        command.Connection = conn;
                        command.Transaction = tran;
                        db.ExecuteNonQuery(command);
                    }
                    tran.Commit();
                    // True only after commit; any failure throws instead.
                    return true;
                    #endregion
                }               
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(SaveOnlineRefundLog)", ex, sb.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 线上退款单处理：针对已经退货的数据，获取退货申请单
        /// </summary>
        /// <param name="ksCustomer_ID">销售渠道ID</param>
        /// <param name="refundID">退款单号</param>
        public DataSet FindRenoticeApplyByRefundID(string ksCustomer_ID, string refundID)
        {
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();

            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();

                    sb.Length = 0;
                    // Returns the status-0 applications of a channel whose order lines carry this
                    // refund ID; RevokeReason is an empty varchar(1000) column.
                    sb.AppendLine(" SELECT RA.RenoticeApplyID, A.RetailOrderID, CAST('' AS VARCHAR(1000)) RevokeReason");
                    sb.AppendLine(" FROM KS2_RenoticeApply RA");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrder A ON A.RetailOrderID = RA.RetailOrderID");
                    sb.AppendLine(" INNER JOIN KS2_RenoticeApplyGoods RB ON RA.RenoticeApplyID = RB.RenoticeApplyID");
                    sb.AppendLine(" INNER JOIN KS2_RetailOrderGoods B ON A.RetailOrderID = RA.RetailOrderID AND RB.KSAutoID = B.AutoID");
                    sb.AppendLine(" WHERE RA.[Status] = '0' AND A.KSCustomer_ID = @KSCustomer_ID AND B.RefundID = @RefundID");

                    using (DbCommand command = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(command, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.AddInParameter(command, "RefundID", DbType.AnsiString, refundID);

                        command.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(command);
                        // Renamed so the caller can read the result by table name.
                        ds.Tables[0].TableName = "KS2_RenoticeApply";

                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("KS2_OnlineRefund(FindRenoticeApplyByRefundID)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion
    }
}
