// STAND-IN (part of the SQL Server stand-in): rewrites the T-SQL forms the given queries use into PostgreSQL,
// by their syntax only. STUFF, YEAR, STRING_SPLIT, HAS_DBACCESS, try_cast_int and "+" on strings are functions
// and an operator that common.sql creates in every database.
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Data.SqlClient;

internal static class TSql
{
    const RegexOptions I = RegexOptions.IgnoreCase;

    /// <returns>The database a three-part name points at (null: the connection's own) and the PostgreSQL text.</returns>
    public static (string? Database, string Sql) Translate(string sql)
    {
        sql = Declares(sql);

        // [db].dbo.X / [db].sys.X: the statement runs on that database.
        string? database = null;
        sql = Regex.Replace(sql, @"\[((?:[^\]]|\]\])+)\]\.(dbo|sys)\.", m =>
        {
            database ??= m.Groups[1].Value.Replace("]]", "]");
            return m.Groups[2].Value + ".";
        }, I);

        sql = ForXmlPath(sql);
        sql = Top(sql);
        sql = OuterApply(sql);
        sql = Regex.Replace(sql, @"\bISNULL\s*\(", "COALESCE(", I);
        sql = Regex.Replace(sql, @"\bTRY_CAST\s*\(\s*([^()]+?)\s+AS\s+(\w+)\s*\)", "try_cast_$2($1)", I);
        // [name] → "name": the tables are made with unquoted, so lower-case, names.
        sql = Regex.Replace(sql, @"\[((?:[^\]]|\]\])+)\]", m => "\"" + m.Groups[1].Value.Replace("]]", "]").ToLowerInvariant() + "\"");
        return (database, sql);
    }

    /// <summary>
    /// Where the expression starting at <paramref name="from"/> ends: the parenthesis that closes the one it sits in,
    /// a ";" outside parentheses, or the end of the text. String literals are skipped.
    /// </summary>
    static int End(string s, int from)
    {
        int i = from;
        for (int depth = 0; i < s.Length; i++)
        {
            if (s[i] == '\'') i = s.IndexOf('\'', i + 1);
            else if (s[i] == '(') depth++;
            else if (s[i] == ')' && depth-- == 0) break;
            else if (s[i] == ';' && depth == 0) break;
        }
        return i;
    }

    /// <summary>DECLARE @v type = expr; … @v … → … (expr) ….</summary>
    static string Declares(string sql)
    {
        Match m;
        while ((m = Regex.Match(sql, @"^\s*DECLARE\s+@(\w+)\s+\w+(\s*\([^)]*\))?\s*=\s*", I)).Success)
        {
            var end = End(sql, m.Index + m.Length);
            var expr = sql.Substring(m.Index + m.Length, end - m.Index - m.Length).Trim();
            var rest = end < sql.Length ? sql[(end + 1)..] : "";
            sql = Regex.Replace(rest, "@" + m.Groups[1].Value + @"\b", _ => "(" + expr + ")");
        }
        return sql;
    }

    /// <summary>(SELECT expr FROM … FOR XML PATH('')) → (SELECT string_agg(expr, '') FROM …).</summary>
    static string ForXmlPath(string sql)
    {
        Match m;
        while ((m = Regex.Match(sql, @"\s*FOR\s+XML\s+PATH\s*\(\s*''\s*\)", I)).Success)
        {
            int open = m.Index;
            for (int depth = 0; open > 0; open--)
            {
                if (sql[open - 1] == ')') depth++;
                else if (sql[open - 1] == '(' && depth-- == 0) break;
            }
            var inner = sql[open..m.Index];
            var select = Regex.Match(inner, @"^\s*SELECT\s+(.*?)\s+FROM\s", I | RegexOptions.Singleline);
            var rewritten = "SELECT string_agg(" + select.Groups[1].Value + ", '') FROM " + inner[(select.Length)..];
            sql = sql[..open] + rewritten + sql[(m.Index + m.Length)..];
        }
        return sql;
    }

    /// <summary>SELECT TOP n … → SELECT … LIMIT n, at the end of that SELECT's parentheses or statement.</summary>
    static string Top(string sql)
    {
        var tops = Regex.Matches(sql, @"\bSELECT\s+TOP\s+(\d+)\s+", I).Cast<Match>().Reverse();
        foreach (var m in tops)
        {
            var end = End(sql, m.Index);
            var body = sql[(m.Index + m.Length)..end].TrimEnd();
            sql = sql[..m.Index] + "SELECT " + body + " LIMIT " + m.Groups[1].Value + sql[end..];
        }
        return sql;
    }

    /// <summary>OUTER APPLY (…) alias → LEFT JOIN LATERAL (…) alias ON TRUE.</summary>
    static string OuterApply(string sql)
    {
        Match m;
        while ((m = Regex.Match(sql, @"\bOUTER\s+APPLY\s*\(", I)).Success)
        {
            var close = End(sql, m.Index + m.Length);
            var alias = Regex.Match(sql[(close + 1)..], @"^\s*(AS\s+)?\w+");
            var after = close + 1 + alias.Length;
            sql = sql[..m.Index] + "LEFT JOIN LATERAL (" + sql[(m.Index + m.Length)..after] + " ON TRUE" + sql[after..];
        }
        return sql;
    }
}
