namespace Torvoza.Kingshop.Entity
{
    /// <summary>A platform refund status (MappingID) and the unified status it maps to (ID).</summary>
    public class KS_OrderGoodsRefundStatusEx
    {
        public string ID { get; set; }
        public string MappingID { get; set; }
    }
}
