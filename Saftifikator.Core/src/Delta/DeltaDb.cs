/*
 * Opens one SQL Server connection per instance and runs parameterized queries and scalar lookups
 * on it, and the record extensions turn DBNull into empty or zero defaults. ListDeltaDatabases
 * connects to master and lists the online user databases that the login can open. It then probes
 * each one through three-part names on that same connection and skips any database where a probe
 * throws SqlException. Disposing the instance closes the connection.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace Saftifikator.Core.Delta;

/// <summary>
/// Low-level SQL access to a DELTA database, with no DELTA business rules.
/// </summary>
public sealed class DeltaDb : IDisposable
{
    private readonly SqlConnection _conn;

    public DeltaDb(DeltaConnectionInfo info)
    {
        // The connection opens at once, so a bad connection string or an unreachable server throws
        // from the constructor.
        _conn = new SqlConnection(info.ConnectionString);
        _conn.Open();
    }

    public string Database => _conn.Database;

    /// <summary>
    /// Lists candidate Delta business databases: every ONLINE, non-system database
    /// containing the Accountings/AccountingDetails/VatTerms heuristic, with its
    /// company info (read from the database's inner MyCompany/System tables),
    /// sorted by company name.
    /// </summary>
    public static List<DeltaDatabaseInfo> ListDeltaDatabases(DeltaConnectionInfo info)
    {
        using var db = new DeltaDb(info.WithDatabase("master"));
        // In SQL Server, state 0 means ONLINE and database_id values 1 to 4 are the system
        // databases.
        var names = db.Query(
            "SELECT name FROM sys.databases WHERE state = 0 AND database_id > 4 AND HAS_DBACCESS(name) = 1 ORDER BY name",
            r => r.Str("name"));

        var found = new List<DeltaDatabaseInfo>();
        foreach (string name in names)
        {
            // Brackets the name for three-part naming and doubles any closing bracket, so a]b
            // becomes [a]]b].
            string q = $"[{name.Replace("]", "]]")}]";
            try
            {
                // This runs before the table check, so a database without dbo.MyCompany throws
                // here and the outer catch skips it. With no rows, FirstOrDefault yields a tuple
                // of nulls, which the ?? "" fallbacks below turn into empty strings.
                var profile = db.Query(
                    $"SELECT TOP 1 Name, Bulstat FROM {q}.dbo.MyCompany",
                    r => (Name: r.Str("Name"), Bulstat: r.Str("Bulstat"))).FirstOrDefault();

                // Delta heuristic: all three core tables.
                int tableCount = db.Scalar<int>(
                    $"SELECT COUNT(*) FROM {q}.sys.tables WHERE name IN ('Accountings','AccountingDetails','VatTerms')");
                if (tableCount != 3) continue;   // Not a Delta business database - skip.

                (string? CompanyName, string? Code) inner = (null, null);
                try
                {
                    inner = db.Query(
                        $"SELECT TOP 1 CompanyName, Code FROM {q}.dbo.[System]",
                        r => (CompanyName: r.Str("CompanyName"), Code: r.Str("Code"))).FirstOrDefault();
                }
                catch (SqlException) { /* [System] missing/inaccessible - keep profile values */ }
                found.Add(new DeltaDatabaseInfo(name,
                    profile.Name ?? "", profile.Bulstat ?? "",
                    inner.CompanyName ?? "", inner.Code ?? ""));
            }
            catch (SqlException) { /* Not a Delta database / malformed - skip. */ }
        }

        // Sorted case-insensitively with the bg-BG collation, tie-break by database name.
        var collation = StringComparer.Create(CultureInfo.GetCultureInfo("bg-BG"), true);
        return found.OrderBy(d => d.DisplayName, collation).ThenBy(d => d.Database, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public List<T> Query<T>(string sql, Func<System.Data.IDataRecord, T> map, params (string Name, object? Value)[] args)
    {
        // The timeout is in seconds, so a long query may run for up to ten minutes.
        using var cmd = new SqlCommand(sql, _conn) { CommandTimeout = 600 };
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        using var reader = cmd.ExecuteReader();
        var list = new List<T>();
        while (reader.Read())
            list.Add(map(reader));
        return list;
    }

    public T? Scalar<T>(string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = new SqlCommand(sql, _conn) { CommandTimeout = 600 };
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var v = cmd.ExecuteScalar();
        // If there is no row or the value is NULL, this returns default(T), for example 0 for int.
        // Otherwise the value is converted, so a COUNT(*) result becomes the requested int.
        return v is null or DBNull ? default : (T?)Convert.ChangeType(v, typeof(T));
    }

    public void Dispose() => _conn.Dispose();
}

internal static class RecordExtensions
{
    /// <summary>
    /// Trims the value, so NULL and whitespace-only values both read as an empty string.
    /// </summary>
    public static string Str(this System.Data.IDataRecord r, string name)
        => r[name] is DBNull or null ? "" : Convert.ToString(r[name])!.Trim();

    public static string? StrOrNull(this System.Data.IDataRecord r, string name)
        => r[name] is DBNull or null ? null : Convert.ToString(r[name])!.Trim();

    public static int Int(this System.Data.IDataRecord r, string name)
        => r[name] is DBNull ? 0 : Convert.ToInt32(r[name]);

    public static int? IntOrNull(this System.Data.IDataRecord r, string name)
        => r[name] is DBNull ? null : Convert.ToInt32(r[name]);

    public static decimal Dec(this System.Data.IDataRecord r, string name)
        => r[name] is DBNull ? 0 : Convert.ToDecimal(r[name]);

    /// <summary>
    /// A NULL column reads as false.
    /// </summary>
    public static bool Bool(this System.Data.IDataRecord r, string name)
        => r[name] is not DBNull && Convert.ToBoolean(r[name]);

    /// <summary>
    /// Unlike the other helpers there is no DBNull check, so this expects a non-NULL column.
    /// </summary>
    public static DateTime Date(this System.Data.IDataRecord r, string name)
        => Convert.ToDateTime(r[name]);

    public static DateTime? DateOrNull(this System.Data.IDataRecord r, string name)
        => r[name] is DBNull ? null : Convert.ToDateTime(r[name]);
}
