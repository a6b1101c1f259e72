// STAND-IN: not Microsoft's SQL Server client. Off Windows no SQL Server can be had, so this assembly takes the
// place of Microsoft.Data.SqlClient with only the members Saftifikator.Core calls, and hands every statement to
// PostgreSQL (Npgsql) after rewriting the T-SQL forms the given queries use (TSql.cs). The Delta Pro databases
// are PostgreSQL databases made by setup.sh beside this file.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlException(string message, Exception inner) : Exception(message, inner);

public enum ApplicationIntent { ReadWrite, ReadOnly }

public sealed class SqlConnectionEncryptOption
{
    readonly string _name;
    SqlConnectionEncryptOption(string name) => _name = name;
    public static readonly SqlConnectionEncryptOption Mandatory = new("Mandatory");
    public static readonly SqlConnectionEncryptOption Optional = new("Optional");
    public override string ToString() => _name;
}

public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder() { }
    public SqlConnectionStringBuilder(string connectionString) => ConnectionString = connectionString;

    string Get(string key) => TryGetValue(key, out var v) ? Convert.ToString(v) ?? "" : "";

    public string DataSource { get => Get("Data Source"); set => this["Data Source"] = value; }
    public string InitialCatalog { get => Get("Initial Catalog"); set => this["Initial Catalog"] = value; }
    public SqlConnectionEncryptOption Encrypt
    {
        get => Get("Encrypt") == "Mandatory" ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional;
        set => this["Encrypt"] = value.ToString();
    }
    public string ApplicationName { get => Get("Application Name"); set => this["Application Name"] = value; }
    public ApplicationIntent ApplicationIntent
    {
        get => Get("ApplicationIntent") == nameof(ApplicationIntent.ReadOnly) ? ApplicationIntent.ReadOnly : ApplicationIntent.ReadWrite;
        set => this["ApplicationIntent"] = value.ToString();
    }
    public int ConnectTimeout { get => int.TryParse(Get("Connect Timeout"), out var t) ? t : 15; set => this["Connect Timeout"] = value; }
    public bool IntegratedSecurity { get => Get("Integrated Security") == "True"; set => this["Integrated Security"] = value.ToString(); }
    public string UserID { get => Get("User ID"); set => this["User ID"] = value; }
    public string Password { get => Get("Password"); set => this["Password"] = value; }
}

public sealed class SqlConnection : IDisposable
{
    readonly NpgsqlConnectionStringBuilder _target;
    NpgsqlConnection? _conn;

    /// <summary>
    /// "server[\instance][,port]" → host and port; the catalog → the database; Windows authentication → the
    /// operating-system user on the local socket (peer authentication), a SQL login → user and password.
    /// </summary>
    public SqlConnection(string connectionString)
    {
        var sql = new SqlConnectionStringBuilder(connectionString);
        // Microsoft.Data.SqlClient resolves a named instance and defaults to port 1433. This stub
        // drops everything after the backslash and defaults to PostgreSQL's 5432.
        var source = sql.DataSource.Split(',');
        var host = source[0].Split('\\')[0].Trim();
        if (host is "." or "(local)") host = "localhost";
        _target = new NpgsqlConnectionStringBuilder
        {
            Host = host,
            Port = source.Length > 1 && int.TryParse(source[1], out var port) ? port : 5432,
            Database = sql.InitialCatalog,
            SearchPath = "dbo,public",
            Timeout = sql.ConnectTimeout,
            ApplicationName = sql.ApplicationName,
            SslMode = sql.Encrypt == SqlConnectionEncryptOption.Mandatory ? SslMode.Require : SslMode.Disable,
        };
        if (sql.IntegratedSecurity)
        {
            _target.Username = Environment.UserName;
            if (host is "localhost" or "127.0.0.1" && Directory.Exists("/var/run/postgresql")) _target.Host = "/var/run/postgresql";
        }
        else
        {
            _target.Username = sql.UserID;
            _target.Password = sql.Password;
        }
    }

    public string Database => _target.Database ?? "";

    /// <summary>
    /// Calling Open twice here replaces the connection without any check. The library's
    /// SqlConnection throws InvalidOperationException when it is already open.
    /// </summary>
    public void Open() => _conn = Connect(null);

    /// <summary>A connection to this server; to another database of it when <paramref name="database"/> is set.</summary>
    internal NpgsqlConnection Connect(string? database)
    {
        var target = new NpgsqlConnectionStringBuilder(_target.ConnectionString);
        if (database != null) target.Database = database;
        var conn = new NpgsqlConnection(target.ConnectionString);
        try { conn.Open(); }
        catch (Exception e) when (e is NpgsqlException or IOException or InvalidOperationException)
        {
            conn.Dispose();
            throw new SqlException(e.Message, e);
        }
        return conn;
    }

    internal NpgsqlConnection Open(string? database) =>
        database == null || database == Database ? _conn ?? throw new InvalidOperationException("The connection is not open.") : Connect(database);

    public void Dispose() => _conn?.Dispose();
}

public sealed class SqlParameterCollection
{
    internal readonly List<(string Name, object Value)> Items = [];
    /// <summary>
    /// This AddWithValue returns nothing, whereas the library's returns the new SqlParameter.
    /// </summary>
    public void AddWithValue(string parameterName, object value) => Items.Add((parameterName, value));
}

public sealed class SqlCommand(string commandText, SqlConnection connection) : IDisposable
{
    public int CommandTimeout { get; set; } = 30;
    public SqlParameterCollection Parameters { get; } = new();

    public DbDataReader ExecuteReader() => Run((cmd, other) => cmd.ExecuteReader(other ? CommandBehavior.CloseConnection : CommandBehavior.Default));

    public object? ExecuteScalar() => Run((cmd, other) =>
    {
        try { return cmd.ExecuteScalar(); }
        finally { if (other) cmd.Connection!.Dispose(); }
    });

    public void Dispose() { }

    T Run<T>(Func<NpgsqlCommand, bool, T> execute)
    {
        var (database, sql) = TSql.Translate(commandText);
        var conn = connection.Open(database);
        // When a query names another database, this stub runs it on a second connection, which is
        // closed with the reader or after the scalar. SQL Server runs a three-part name on the
        // same connection.
        var other = !ReferenceEquals(conn, connection.Open(null));
        try
        {
            var cmd = new NpgsqlCommand(sql, conn) { CommandTimeout = CommandTimeout };
            foreach (var (name, value) in Parameters.Items) cmd.Parameters.AddWithValue(name.TrimStart('@'), value);
            return execute(cmd, other);
        }
        catch (NpgsqlException e)
        {
            if (other) conn.Dispose();
            throw new SqlException(e.Message, e);
        }
    }
}
