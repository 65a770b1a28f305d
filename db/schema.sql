-- The retail database that KS2_OnlineRefund and its helpers read and write (PostgreSQL, loaded
-- by db/setup.sh after the stand-in's stubs/EnterpriseLibrary.Data/tsql.sql).
-- SQL Server bit columns are 0/1 integers. Size columns S1..S4: SysOptions' SizeCount says 4.

-- System and channel options, user rights, VIP PO cooperation numbers, adjusted batch prices,
-- and the headquarters task queue (read and written by the framework helpers).
CREATE TABLE SysOptions (OptionKey text PRIMARY KEY, OptionValue text);
INSERT INTO SysOptions VALUES ('SizeCount', '4'), ('KS2_JITCreateRenoticeNoSplitByVipPO', '0');
CREATE TABLE KS2_CustomerOptions (KSCustomer_ID text, OptionKey text, OptionValue text, PRIMARY KEY (KSCustomer_ID, OptionKey));
CREATE TABLE UserRightCustomer (UserNo text, Customer_ID text);
CREATE TABLE VipPoCooperation (KSCustomer_ID text, Po_No text, CooperationNo text);
CREATE TABLE BatchPriceAdjust (Customer_ID text, Goods_No text, BuPrice numeric(18,4));
CREATE TABLE CentralTask (TaskID serial PRIMARY KEY, TaskName text, BillID text, TaskType text, CreateTime timestamp);

-- Goods, customers and warehouses.
CREATE TABLE Customer (Customer_ID text PRIMARY KEY, Customer_Na text, Abbrev text, Discount numeric(18,4));
CREATE TABLE Warehouse (Warehouse_No text PRIMARY KEY, Warehouse_Na text);
CREATE TABLE BarCode (BarCode text PRIMARY KEY, Goods_no text, ColorID text, Long text, Size text);
CREATE TABLE vGoodsColor (Goods_No text, ColorID text, Color text);
CREATE TABLE vGoodsSize (Goods_no text, Size text, FieldName text);
CREATE TABLE vGoodsDpPrice (Goods_No text, Customer_ID text, DpPriceByBatch numeric(18,4));

-- Return notices, their receipts and checks.
CREATE TABLE Renotice (RenoticeID text PRIMARY KEY, Esti_Date varchar(10), Manual_ID text, ReturnType text, PriceType text,
    RetailOrderID text, Warehouse_No text, Customer_ID text, Input_Date varchar(10), Input_Time timestamp, Operator text,
    Posted int, PostUser text, PostedDate varchar(10), Remark text, VipPoOrderID text);
CREATE TABLE RenoticeGoods (RenoticeID text, RenoticeGoodsID text PRIMARY KEY, Goods_No text, Quantity int,
    UnitPrice numeric(18,4), BalancePrice numeric(18,4), Discount numeric(18,4), TaxRate numeric(18,4));
CREATE TABLE RenoticeDetail (RenoticeGoodsID text, ColorID text, Long text, S1 int, S2 int, S3 int, S4 int);
CREATE TABLE PuReceipt (PureceiptID text PRIMARY KEY, RenoticeID text, RetailOrderID text, Remark text, ReturnExpressNo text,
    ReturnLogisticsName text, AgConfirmGoodsStatus int, AgConfirmGoodsTime timestamp, Posted int, Receipt_Date timestamp);
CREATE TABLE PuReceiptSSGoods (PuReceiptSSGoodsID text PRIMARY KEY, PureceiptID text, Goods_No text);
CREATE TABLE PuReceiptSSDetail (PuReceiptSSGoodsID text, ColorID text, Long text, S1 int, S2 int, S3 int, S4 int);
CREATE TABLE vn_Check (CheckID text PRIMARY KEY, Posted int, CheckDate timestamp);
CREATE TABLE vn_CheckGoods (CheckGoodsID text PRIMARY KEY, CheckID text, Goods_No text);
CREATE TABLE vn_CheckDetail (CheckGoodsID text, ColorID text, Long text, S1 int, S2 int, S3 int, S4 int);

-- Online channels, orders, refunds, exchanges and return applications.
CREATE TABLE KS2_Customer (KSCustomer_ID text PRIMARY KEY, Customer_ID text, PlatformID int, ReturnWarehouse text);
CREATE TABLE KS2_RetailOrder (RetailOrderID text PRIMARY KEY, EOrderID text, KSCustomer_ID text, PlatformID int, OrderType text,
    DeliveryMode text, BarCode text, MergeRetailOrderID text, OnlineArea_ID text, BuyerNo text, ReceiverName text,
    ReceiverMobile text, ReceiverPhone text);
CREATE TABLE KS2_RetailOrderGoods (AutoID int PRIMARY KEY, RetailOrderID text, BarCode text, EOrderGoodsID text, WebGoodsName text,
    WebBarcodeNum text, Quantity int, DiscountPrice numeric(18,4), TotalFee numeric(18,4), ReturnExpressNo text,
    ReturnLogisticsName text, RefundID text, RefundStatus text, RefundReason text, RefundAmount numeric(18,4),
    RefundApplyTime timestamp, HasGoodsReturn int);
CREATE TABLE KS2_OnlineGoods (KSCustomer_ID text, Barcode text, WebBarcodeNum text);
CREATE TABLE KS2_RenoticeApply (RenoticeApplyID text PRIMARY KEY, RenoticeID text, RetailOrderID text, CheckID text, Status int,
    ReturnExpressNo text, Warehouse_No text, Customer_ID text, ApplyDate timestamp);
CREATE TABLE KS2_RenoticeApplyGoods (RenoticeApplyID text, AutoID int, KSAutoID int, BarCode text, Goods_No text, ColorID text,
    Long text, Size text, Quantity int, ReturnPrice numeric(18,4), ReturnReason text, Remark text, ModifyTime timestamp,
    ModifyUser text, Posted int, PostedTime timestamp, PostUser text, PRIMARY KEY (RenoticeApplyID, AutoID));
CREATE TABLE KS2_OnlineRefund (RefundId text PRIMARY KEY, EOrderID text, EOrderGoodsID text, Status text, Created timestamp,
    Modified timestamp, Barcode text, Num int, Numiid text, SkuId text, RefundFee numeric(18,4), RefundPhase text,
    RefundVersion text, CompanyName text, ExpressNo text, LogisticsID text, Reason text, Description text, AlipayNo text,
    BuyerNo text, SellerNick text, Cs_status text, GoodReturnTime timestamp, GoodStatus text, HasGoodReturn int,
    OrderStatus text, Payment numeric(18,4), Price numeric(18,4), TotalFee numeric(18,4), ShippingType text,
    KSCustomer_ID text, StoreID text, BuyerOpenId text, DownloadTime timestamp, IsUpdateExpressNo int,
    OperatorStatus int, OperatorTime timestamp, ProcessLockUser text, SortingOccupyTime timestamp);
CREATE TABLE KS2_OnlineRefundLog (RefundId text, RenoticeID text, RetailOrderID text, AutoID int, Num int, UpdateTime timestamp);
CREATE TABLE KS2_OnlineRefundInfo (OrderID text, RefundTime timestamp, RefundType int, RefundStatus text, RefundReason text,
    ShopID text, StoreCode text, BusinessModel text, SourcePlatformCode text, LogisticsName text, LogisticsCode text,
    ExpressNo text, PreRefundID text, RefundCode text, RefundID text PRIMARY KEY, SubOrderID text, SkuID text,
    WebBarcodeNum text, Quantity int, RefundPrice numeric(18,4), ReceiverZip text, ReceiverCountry text, ReceiverState text,
    ReceiverCity text, ReceiverDistrict text, ReceiverStreet text, ReceiverAddress text, ReceiverName text,
    ReceiverMobile text, ReceiverPhone text, SendZip text, SendCountry text, SendState text, SendCity text,
    SendDistrict text, SendStreet text, SendAddress text, SendName text, SendMobile text, SendPhone text, OutBizId text);
CREATE TABLE KS2_OnlineExchange (DisputeID text PRIMARY KEY, BizOrderID text, KSCustomer_ID text, Status text, IsConfirm int,
    ConfirmMsg text, NewExchangeRepair int);
CREATE TABLE KS2_RetailExchange (RenoticeID text);
-- StatusID: the unified text status (CLOSED, SUCCESS, ...) of a platform's MappingID.
CREATE TABLE KS2_OrderGoodsRefundStatusAdd (PlatformID int, StatusID text, MappingID text);
-- StatusID: a numbered exchange status; 8 and 9 are finished exchanges.
CREATE TABLE KS2_ExchangeOrderStatusAdd (PlatformID int, StatusID int, MappingID text);
CREATE TABLE KS2_StoreInfo (KSCustomer_ID text, StoreID text, IsHeadStore int, PRIMARY KEY (KSCustomer_ID, StoreID));
CREATE TABLE KS2_StoreStockRange (KSCustomer_ID text, StoreID text, Warehouse_No text, IsBind int, Type int);

-- VIP JIT supplier-return batches.
CREATE TABLE KS2_JItReturnInfo (KSCustomer_ID text, VendorID text, ReturnSn text PRIMARY KEY, WarehouseCode text, ReturnType text,
    PayType text, Consignee text, Country text, State text, City text, Region text, Town text, Address text, PostCode text,
    Telephone text, Mobile text, ToEmail text, CcEmail text, SelfReference text, OutTime timestamp, TotalCases int,
    TotalSkus int, DownloadTime timestamp, RenoticeStatus int);
CREATE TABLE KS2_JItReturnInfoGoods (AutoID text PRIMARY KEY, ReturnSn text, VipPoOrderID text, Grade text, WebGoodsName text,
    BarCode text, Goods_no text, ColorID text, Long text, Size text, Quantity int, UnitPrice numeric(18,4),
    NotTaxPrice numeric(18,4), BoxNo text, RenoticeID text);
CREATE TABLE WPH_VipShopWarehouse (WarehouseCode text, SendWareCode text);

-- The order's channel order number, followed, comma-separated, by those of the orders merged
-- into it (whose MergeRetailOrderID names it).
CREATE SCHEMA dbo;
CREATE FUNCTION dbo.GetEOrderIDByRetailOrderID(text) RETURNS text LANGUAGE sql STABLE AS $$
    SELECT concat_ws(',', o.EOrderID, (SELECT string_agg(m.EOrderID, ',' ORDER BY m.RetailOrderID)
                                       FROM KS2_RetailOrder m WHERE m.MergeRetailOrderID = o.RetailOrderID))
    FROM KS2_RetailOrder o WHERE o.RetailOrderID = $1 $$;

-- Creates the temp table ColTable from the temp table RowTable, turning its size columns S1..Sn
-- into rows: every other column, plus Size (vGoodsSize.Size of that Goods_No and FieldName S<i>)
-- and Quantity, one row for each size column with a quantity other than zero.
CREATE PROCEDURE p_GetColDataFromSize(RowTable text, ColTable text) LANGUAGE plpgsql AS $$
DECLARE
    other text;
    sizes text[];
    parts text[] := '{}';
    col text;
BEGIN
    SELECT string_agg('r.' || quote_ident(attname), ', ' ORDER BY attnum) FILTER (WHERE attname !~ '^s[0-9]+$'),
           array_agg(attname ORDER BY attnum) FILTER (WHERE attname ~ '^s[0-9]+$')
      INTO other, sizes
      FROM pg_attribute WHERE attrelid = RowTable::regclass AND attnum > 0 AND NOT attisdropped;
    FOREACH col IN ARRAY sizes LOOP
        parts := parts || format('SELECT %s, g.Size, r.%I AS Quantity FROM %I r LEFT JOIN vGoodsSize g ON g.Goods_no = r.Goods_No AND upper(g.FieldName) = %L WHERE COALESCE(r.%I, 0) <> 0',
                                 other, col, RowTable, upper(col), col);
    END LOOP;
    EXECUTE format('CREATE TEMP TABLE %I AS ', ColTable) || array_to_string(parts, ' UNION ALL ');
END $$;
