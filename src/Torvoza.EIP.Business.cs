/*
 * Turns a search form's conditions into a SQL WHERE tail and its parameters. FindHelper looks up
 * rows of ds.Tables[0] by ID. Each AddCondition call whose Data is not blank appends " AND field
 * op @id" and a matching FindParameter. Read GetConditionSQL and Parameters only after every
 * AddCondition call, and use them together on one command.
 */
using System.Collections.Generic;
using System.Data;
using System.Text;

using Torvoza.Core;
using Torvoza.DataTableEx;

namespace Torvoza.EIP.Business
{
    public class Result
    {
    }

    public class ResultDataSet : Result
    {
        public DataSet Result { get; set; }
    }

    public class FindParameter
    {
        public string Name { get; set; }
        public DbType DbType { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// Builds the AND conditions of a search from its conditions table, ds.Tables[0], whose rows
    /// carry an ID and its Data.
    /// </summary>
    public class FindHelper
    {
        private readonly DataTable _conditions;
        private readonly StringBuilder _sql = new StringBuilder();

        public FindHelper(DataSet ds)
        {
            _conditions = ds.Tables[0];
            Parameters = new List<FindParameter>();
        }

        public List<FindParameter> Parameters { get; private set; }

        /// <summary>Without an operator the field is matched with LIKE '%Data%'.</summary>
        public void AddCondition(string id, string field, DbType dbType)
        {
            AddCondition(id, field, dbType, "LIKE");
        }

        public void AddCondition(string id, string field, DbType dbType, string op)
        {
            // Quotes in id are doubled so the filter expression stays valid; a missing row, like
            // blank Data, adds nothing.
            DataRow row = Table.FirstRow(_conditions, "ID='" + id.Replace("'", "''") + "'");
            string data = row == null ? string.Empty : ConvertService.ConvertToString(row["Data"]).Trim();
            if (data.Length == 0) return;
            bool like = op == "LIKE";
            _sql.AppendLine(" AND " + field + " " + op + " @" + id);
            // Example: id Name with Data "ab" and LIKE adds " AND field LIKE @Name" with the value
            // "%ab%"; with "=" the value stays "ab".
            Parameters.Add(new FindParameter { Name = id, DbType = dbType, Value = like ? "%" + data + "%" : data });
        }

        public string GetConditionSQL()
        {
            return _sql.ToString();
        }
    }
}
