using System.Data;

namespace Torvoza.DataTableEx
{
    public static class Table
    {
        /// <summary>The first row of dt.Select(filter), or null.</summary>
        public static DataRow FirstRow(DataTable dt, string filter)
        {
            DataRow[] rows = dt.Select(filter);
            return rows.Length > 0 ? rows[0] : null;
        }
    }
}
