// Stand-in part: rewrites the T-SQL forms that the library sends into PostgreSQL, so that the
// SQL Server batches run for real on the local server. It knows only the forms the library uses.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    /// <summary>
    /// Enterprise Library passes command text to the server unchanged. In this stub,
    /// GetSqlStringCommand runs every query through Translate, which rewrites the T-SQL forms
    /// matched below into PostgreSQL and leaves any other text as it stands.
    /// </summary>
    internal static class TSqlAdapter
    {
        private const RegexOptions Ci = RegexOptions.IgnoreCase;
        private static readonly Regex Literal = new Regex("'(?:[^']|'')*'");
        private static readonly Regex Masked = new Regex("\u0001(\\d+)\u0002");
        private static readonly HashSet<string> Starters = new HashSet<string> { "SELECT", "UPDATE", "INSERT", "EXEC", "CREATE" };

        public static string Translate(string sql)
        {
            // Local temp tables (#name, also inside the procedure's string arguments) become
            // PostgreSQL temporary tables under one name.
            sql = Regex.Replace(sql, @"#(\w+)", "tmp_$1");
            List<string> literals = new List<string>();
            string text = Literal.Replace(sql, m => { literals.Add(m.Value); return "\u0001" + (literals.Count - 1) + "\u0002"; });

            text = Regex.Replace(text, @"\[(\w+)\]", "$1");
            text = Regex.Replace(text, @"\bWITH\s*\(\s*NOLOCK\s*\)", "", Ci);
            // SQL Server keeps a table ordered by its clustered index; PostgreSQL has no such
            // index, so this creates an ordinary index that does not order the table.
            text = Regex.Replace(text, @"\bCREATE\s+CLUSTERED\s+INDEX\b", "CREATE INDEX", Ci);
            text = Regex.Replace(text, @"\bISNULL\s*\(", "COALESCE(", Ci);
            text = Regex.Replace(text, @"\bN?VARCHAR\s*\(\s*MAX\s*\)", "text", Ci);
            text = Regex.Replace(text, @"\bDATEADD\s*\(\s*(\w+)\s*,", "DATEADD('$1',", Ci);
            text = Regex.Replace(text, @"\bINSERT\s+(?!INTO\b)(\w+)", "INSERT INTO $1", Ci);
            text = Convert(text);

            string result = string.Join(";\n", Split(text).Select(Statement));
            return Masked.Replace(result, m => literals[int.Parse(m.Groups[1].Value)]);
        }

        private static string Statement(string s)
        {
            s = s.Trim();
            if (Regex.IsMatch(s, @"^CREATE\s+TABLE\b", Ci))
            {
                s = Regex.Replace(s, @"^CREATE\s+TABLE\b", "CREATE TEMP TABLE", Ci);
                s = Regex.Replace(s, @"\bBIT\b", "SMALLINT", Ci);
                s = Regex.Replace(s, @"\bDATETIME\b", "TIMESTAMP", Ci);
                s = Regex.Replace(s, @"\bFLOAT\b", "DOUBLE PRECISION", Ci);
                return s;
            }
            s = Regex.Replace(s, @"\bAS\s+BIT\s*\)", "AS BOOLEAN)", Ci);
            s = Regex.Replace(s, @"(?<!\bINSERT\s+)\bINTO\s+tmp_", "INTO TEMP tmp_", Ci);
            s = Regex.Replace(s, @"^WITH\b", "WITH RECURSIVE", Ci);
            Match exec = Regex.Match(s, @"^EXEC\s+(\w+)\s*(.*)$", Ci | RegexOptions.Singleline);
            if (exec.Success)
            {
                IEnumerable<string> args = SplitTop(exec.Groups[2].Value, ",")
                    .Select(a => Regex.Replace(a.Trim(), @"^@(\w+)\s*=\s*", "$1 => "));
                return "CALL " + exec.Groups[1].Value + "(" + string.Join(", ", args) + ")";
            }
            return Update(Top(s));
        }

        /// <summary>CONVERT(type, expr[, style]) becomes CAST(expr AS type).</summary>
        private static string Convert(string s)
        {
            Match m;
            while ((m = Regex.Match(s, @"\bCONVERT\s*\(", Ci)).Success)
            {
                int open = m.Index + m.Length - 1, close = Close(s, open);
                List<string> args = SplitTop(s.Substring(open + 1, close - open - 1), ",");
                s = s.Substring(0, m.Index) + "CAST(" + args[1].Trim() + " AS " + args[0].Trim() + ")" + s.Substring(close + 1);
            }
            return s;
        }

        /// <summary>SELECT TOP n ... becomes SELECT ... LIMIT n at the end of its own query.</summary>
        private static string Top(string s)
        {
            Match m;
            while ((m = Regex.Match(s, @"\bSELECT\s+TOP\s+(\d+)\s+", Ci)).Success)
            {
                int end = m.Index + m.Length, depth = 0;
                while (end < s.Length && depth >= 0)
                {
                    depth += s[end] == '(' ? 1 : s[end] == ')' ? -1 : 0;
                    if (depth >= 0) end++;
                }
                s = s.Substring(0, m.Index) + "SELECT " + s.Substring(m.Index + m.Length, end - m.Index - m.Length).TrimEnd()
                    + " LIMIT " + m.Groups[1].Value + s.Substring(end);
            }
            return s;
        }

        /// <summary>
        /// UPDATE x SET ... FROM T A INNER JOIN J B ON c WHERE w becomes
        /// UPDATE T AS A SET ... FROM J B WHERE (c) AND (w). A derived table as the target
        /// updates the rows of its table that it selects.
        /// </summary>
        private static string Update(string s)
        {
            Match m = Regex.Match(s, @"^UPDATE\s+\w+\s+SET\s+", Ci);
            if (!m.Success) return s;
            string rest = s.Substring(m.Length);
            int from = TopIndex(rest, @"\bFROM\b");
            if (from < 0) return s;
            string sets = rest.Substring(0, from), sources = rest.Substring(from + 4), where = null;
            int whereAt = TopIndex(sources, @"\bWHERE\b");
            if (whereAt >= 0)
            {
                where = sources.Substring(whereAt + 5).Trim();
                sources = sources.Substring(0, whereAt);
            }
            List<string> pieces = SplitTop(sources, @"\bINNER\s+JOIN\b");
            List<string> conditions = new List<string>(), joined = new List<string>();
            string target = pieces[0].Trim(), table, alias;
            if (target.StartsWith("("))
            {
                int close = Close(target, 0);
                string inner = target.Substring(1, close - 1).Trim();
                alias = target.Substring(close + 1).Trim();
                table = Regex.Match(inner, @"^SELECT\s+\*\s+FROM\s+(\w+)", Ci).Groups[1].Value;
                conditions.Add(alias + ".ctid IN (" + Regex.Replace(inner, @"^SELECT\s+\*", "SELECT ctid", Ci) + ")");
            }
            else
            {
                string[] parts = Regex.Split(target, @"\s+");
                table = parts[0];
                alias = parts.Length > 1 ? parts[parts.Length - 1] : parts[0];
            }
            foreach (string piece in pieces.Skip(1))
            {
                int on = TopIndex(piece, @"\bON\b");
                joined.Add(piece.Substring(0, on).Trim());
                conditions.Add(piece.Substring(on + 2).Trim());
            }
            if (where != null) conditions.Add(where);
            StringBuilder sb = new StringBuilder("UPDATE " + table + " AS " + alias + " SET ");
            sb.Append(string.Join(", ", SplitTop(sets, ",").Select(a => Regex.Replace(a.Trim(), @"^\w+\.(\w+)\s*=", "$1 ="))));
            if (joined.Count > 0) sb.Append(" FROM " + string.Join(", ", joined));
            if (conditions.Count > 0) sb.Append(" WHERE " + string.Join(" AND ", conditions.Select(c => "(" + c + ")")));
            return sb.ToString();
        }

        /// <summary>
        /// Splits a batch into statements: at ';' and at a top-level keyword that starts a new
        /// statement, but not at the SELECT of an INSERT ... SELECT or of a CTE.
        /// </summary>
        private static List<string> Split(string text)
        {
            List<string> statements = new List<string>();
            int depth = 0, start = 0;
            string first = null;
            bool hasSelect = false;
            foreach (Match m in Regex.Matches(text, @"[();]|\b[A-Za-z_]\w*\b"))
            {
                string word = m.Value.ToUpperInvariant();
                if (word == "(") { depth++; continue; }
                if (word == ")") { depth--; continue; }
                if (depth != 0) continue;
                bool split = word == ";";
                if (first != null && Starters.Contains(word))
                {
                    split = word != "SELECT" || hasSelect || (first != "INSERT" && first != "WITH");
                }
                if (split)
                {
                    statements.Add(text.Substring(start, m.Index - start));
                    start = word == ";" ? m.Index + 1 : m.Index;
                    first = null;
                    hasSelect = false;
                }
                if (word == ";") continue;
                first = first ?? word;
                hasSelect |= word == "SELECT";
            }
            statements.Add(text.Substring(start));
            return statements.Where(x => x.Trim().Length > 0).ToList();
        }

        private static int Close(string s, int open)
        {
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                depth += s[i] == '(' ? 1 : s[i] == ')' ? -1 : 0;
                if (depth == 0) return i;
            }
            return s.Length - 1;
        }

        /// <summary>Where pattern first stands outside parentheses, or -1.</summary>
        private static int TopIndex(string s, string pattern)
        {
            List<string> parts = SplitTop(s, pattern);
            return parts.Count > 1 ? parts[0].Length : -1;
        }

        private static List<string> SplitTop(string s, string pattern)
        {
            List<string> parts = new List<string>();
            int depth = 0, start = 0;
            foreach (Match m in Regex.Matches(s, @"[()]|" + pattern, Ci))
            {
                if (m.Value == "(") depth++;
                else if (m.Value == ")") depth--;
                else if (depth == 0)
                {
                    parts.Add(s.Substring(start, m.Index - start));
                    start = m.Index + m.Length;
                }
            }
            parts.Add(s.Substring(start));
            return parts;
        }
    }
}
