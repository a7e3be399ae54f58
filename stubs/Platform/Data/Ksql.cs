// Stand-in for the platform's KSQL translation (the SQL dialect the code writes), for PostgreSQL: only the forms that
// the code uses. Functions that PostgreSQL lacks (GETDATE, NEWID, YEAR, MONTH, DAYOFMONTH, DATEDIFF, DATEADD,
// fn_StrSplit) and the views KSQL_USERTABLES / KSQL_USERCOLUMNS are SQL in stubs/Platform/Sql/ksql.sql.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Kingdee.BOS.App.Data
{
    /// <summary>One statement ready for PostgreSQL: the SQL with $n placeholders, the KSQL parameter names in
    /// placeholder order, and for an <c>IF [NOT] EXISTS (cond) stmt</c> statement its condition.</summary>
    internal sealed class PgStatement
    {
        public string Sql;
        public List<string> ParamNames = new List<string>();
        public string Condition;              // SELECT EXISTS(...) to run first, or null
        public List<string> ConditionParams = new List<string>();
        public bool Negated;
    }

    internal static class KsqlTranslator
    {
        private const char Mark = '\u0001';
        private static readonly string[] DateFormats =
            { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd H:mm:ss" };

        public static PgStatement Translate(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql)) throw new ArgumentException("Empty SQL statement");
            List<string> literals = new List<string>();
            string text = Mask(sql, literals);
            bool dialect = sql.TrimStart().StartsWith("/*dialect*/", StringComparison.OrdinalIgnoreCase);
            if (!dialect) text = Rewrite(text, literals);
            text = text.Trim();
            while (text.EndsWith(";")) text = text.Substring(0, text.Length - 1).TrimEnd();
            if (text.Length == 0) throw new ArgumentException("Empty SQL statement");

            PgStatement st = new PgStatement();
            Match m = dialect ? Match.Empty : Regex.Match(text, @"^IF\s+(NOT\s+)?EXISTS\s*\(", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                int open = m.Index + m.Length - 1;
                int close = MatchingParen(text, open);
                string cond = text.Substring(open + 1, close - open - 1);
                if (Regex.IsMatch(cond, @"\bKSQL_USER(TABLES|COLUMNS)\b", RegexOptions.IgnoreCase))
                    cond = Regex.Replace(cond, Mark + @"(\d+)" + Mark, x =>
                    {
                        int i = int.Parse(x.Groups[1].Value);
                        literals[i] = literals[i].ToUpperInvariant();
                        return x.Value;
                    });
                st.Negated = m.Groups[1].Success;
                st.Condition = Unmask(Placeholders("SELECT EXISTS (" + cond + ")", st.ConditionParams), literals);
                text = text.Substring(close + 1).Trim();
                if (text.Length == 0) throw new ArgumentException("IF EXISTS without a statement");
            }
            st.Sql = Unmask(Placeholders(text, st.ParamNames), literals);
            return st;
        }

        /// <summary>Replaces string literals and comments by numbered marks, so that the rewrites see code only.</summary>
        private static string Mask(string sql, List<string> literals)
        {
            StringBuilder sb = new StringBuilder(sql.Length);
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int end = -1;
                if (c == '\'')
                {
                    end = i + 1;
                    while (end < sql.Length)
                    {
                        if (sql[end] == '\'' && end + 1 < sql.Length && sql[end + 1] == '\'') end += 2;
                        else if (sql[end] == '\'') break;
                        else end++;
                    }
                    end = Math.Min(end + 1, sql.Length);
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    end = sql.IndexOf('\n', i);
                    if (end < 0) end = sql.Length;
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? sql.Length : end + 2;
                }
                if (end < 0) { sb.Append(c); i++; continue; }
                string piece = sql.Substring(i, end - i);
                if (c != '\'') piece = " ";            // comments go
                else
                {
                    sb.Append(Mark).Append(literals.Count).Append(Mark);
                    literals.Add(piece);
                    piece = null;
                }
                if (piece != null) sb.Append(piece);
                i = end;
            }
            return sb.ToString();
        }

        private static string Unmask(string text, List<string> literals)
        {
            return Regex.Replace(text, Mark + @"(\d+)" + Mark, m => literals[int.Parse(m.Groups[1].Value)]);
        }

        private static string Rewrite(string s, List<string> literals)
        {
            const RegexOptions I = RegexOptions.IgnoreCase;
            // [name] -> name
            s = Regex.Replace(s, @"\[([A-Za-z_][A-Za-z0-9_]*)\]", "$1");
            // {ts'...'} -> TIMESTAMP '...'; the text must be the escape's own form, yyyy-mm-dd hh:mi:ss
            s = Regex.Replace(s, @"\{\s*ts\s*" + Mark + @"(\d+)" + Mark + @"\s*\}", m =>
                "TIMESTAMP '" + ParseTimestamp(literals[int.Parse(m.Groups[1].Value)]).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'", I);
            s = Regex.Replace(s, @"\bISNULL\s*\(", "COALESCE(", I);
            // TABLE(fn_StrSplit(@p, ',', n)) -> fn_StrSplit(@p, ',', n): a set-returning function in FROM
            Match t;
            while ((t = Regex.Match(s, @"\bTABLE\s*\(\s*(?=fn_StrSplit\s*\()", I)).Success)
            {
                int open = s.IndexOf('(', t.Index);
                int close = MatchingParen(s, open);
                s = s.Substring(0, t.Index) + s.Substring(open + 1, close - open - 1) + s.Substring(close + 1);
            }
            // DATEDIFF(unit, a, b) / DATEADD(unit, n, x): the bare unit becomes a string for the helper functions
            s = Regex.Replace(s, @"\b(DATEDIFF|DATEADD)\s*\(\s*([A-Za-z]+)\s*,", "$1('$2',", I);
            // CONVERT(type, expr) -> CAST(expr AS type)
            while ((t = Regex.Match(s, @"\bCONVERT\s*\(", I)).Success)
            {
                int open = t.Index + t.Length - 1;
                int close = MatchingParen(s, open);
                List<string> args = SplitArgs(s.Substring(open + 1, close - open - 1));
                if (args.Count != 2) break;
                s = s.Substring(0, t.Index) + "CAST(" + args[1].Trim() + " AS " + args[0].Trim() + ")" + s.Substring(close + 1);
            }
            // delete T where ... (no FROM)
            s = Regex.Replace(s, @"\bDELETE\s+(?!FROM\b)(?=[A-Za-z_#])", "DELETE FROM ", I);
            // DDL types and ALTER TABLE T ADD (col ...)
            s = Regex.Replace(s, @"\bN?VARCHAR\s*\(\s*MAX\s*\)", "TEXT", I);
            s = Regex.Replace(s, @"\bNVARCHAR\b", "VARCHAR", I);
            s = Regex.Replace(s, @"\bDATETIME\b", "TIMESTAMP", I);
            while ((t = Regex.Match(s, @"\bALTER\s+TABLE\s+[A-Za-z0-9_]+\s+ADD\s*\(", I)).Success)
            {
                int open = t.Index + t.Length - 1;
                int close = MatchingParen(s, open);
                s = s.Substring(0, open) + " " + s.Substring(open + 1, close - open - 1) + s.Substring(close + 1);
            }
            // SELECT [DISTINCT] TOP n ... -> SELECT [DISTINCT] ... LIMIT n, at the end of that SELECT's parentheses
            while ((t = Regex.Match(s, @"\bSELECT(\s+DISTINCT)?\s+TOP\s*\(?\s*(\d+)\s*\)?", I)).Success)
            {
                int end = ScopeEnd(s, t.Index + t.Length);
                string head = s.Substring(0, t.Index) + "SELECT" + t.Groups[1].Value + " ";
                string body = s.Substring(t.Index + t.Length, end - t.Index - t.Length).TrimEnd();
                bool semi = body.EndsWith(";");
                if (semi) body = body.Substring(0, body.Length - 1);
                s = head + body + " LIMIT " + t.Groups[2].Value + (semi ? ";" : "") + " " + s.Substring(end);
            }
            return s;
        }

        private static DateTime ParseTimestamp(string literal)
        {
            string text = literal.Substring(1, literal.Length - 2).Replace("''", "'").Trim();
            DateTime d;
            if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            throw new FormatException("Not a timestamp: {ts" + literal + "}");
        }

        /// <summary>@name placeholders -> $n, names collected ignoring case.</summary>
        private static string Placeholders(string s, List<string> names)
        {
            return Regex.Replace(s, @"(?<![A-Za-z0-9_@])@([A-Za-z_][A-Za-z0-9_]*)", m =>
            {
                string name = m.Groups[1].Value;
                int i = names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (i < 0) { names.Add(name); i = names.Count - 1; }
                return "$" + (i + 1);
            });
        }

        internal static int MatchingParen(string s, int open)
        {
            int depth = 0;
            for (int i = open; i < s.Length; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ')' && --depth == 0) return i;
            }
            throw new ArgumentException("Unbalanced parentheses in SQL");
        }

        /// <summary>The end of the current parenthesis level from start: the first unmatched ')' or the end.</summary>
        private static int ScopeEnd(string s, int start)
        {
            int depth = 0;
            for (int i = start; i < s.Length; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ')' && depth-- == 0) return i;
            }
            return s.Length;
        }

        private static List<string> SplitArgs(string s)
        {
            List<string> args = new List<string>();
            int depth = 0, from = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '(') depth++;
                else if (s[i] == ')') depth--;
                else if (s[i] == ',' && depth == 0) { args.Add(s.Substring(from, i - from)); from = i + 1; }
            }
            args.Add(s.Substring(from));
            return args;
        }
    }
}
