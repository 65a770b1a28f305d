using System;
using System.Data;

using Torvoza.Kingshop.NewDal;

// Saves one downloaded refund, locks it for processing, prints what the lock returned and
// unlocks it. Run it on the database that db/setup.sh made.
KS2_OnlineRefund dal = new KS2_OnlineRefund();
DataTable refunds = dal.GetOnlinRefundEmpty();
DataRow row = refunds.NewRow();
row["RefundId"] = "EXAMPLE-" + DateTime.Now.ToString("yyyyMMddHHmmss");
row["EOrderID"] = "E1001";
row["EOrderGoodsID"] = "E1001-1";
row["Status"] = "WAIT_SELLER_AGREE";
row["Barcode"] = "6900000000017";
row["Num"] = 1;
row["RefundFee"] = 99.5m;
row["Created"] = DateTime.Now;
row["KSCustomer_ID"] = "SHOP01";
refunds.Rows.Add(row);
dal.SaveOnlineRefund(refunds);

string processID = null;
DataTable locked = dal.LockOrderProcessStatus(refunds, ref processID);
Console.WriteLine("Locked by " + processID + ":");
foreach (DataRow r in locked.Rows)
{
    Console.WriteLine("  refund " + r["RefundId"] + ", order " + r["EOrderID"] + ", status " + r["Status"] + ", fee " + ((decimal)r["RefundFee"]).ToString("0.##"));
}
dal.UnLockOrderProcessStatus(processID);
Console.WriteLine("Unlocked.");
