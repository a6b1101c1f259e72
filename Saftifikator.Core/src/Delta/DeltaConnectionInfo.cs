using Microsoft.Data.SqlClient;
using System.Text.Json;

namespace Saftifikator.Core.Delta;

/// <summary>
/// Данни за връзката до сървъра на Делта, прочетени от JSON файл.
/// Липсващ файл или счупен JSON е грешка.
/// </summary>
public sealed class DeltaConnectionInfo
{
    public string Server { get; set; } = "localhost";
    /// <summary>
    /// Zero or a negative value means no port is added to the data source.
    /// </summary>
    public int Port { get; set; }
    public string Database { get; set; } = "";
    public bool WindowsAuth { get; set; }
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Encrypt { get; set; }

    public static DeltaConnectionInfo Load(string path)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // A JSON "null" document deserializes to null and is turned into an exception; property
        // names match regardless of case.
        return JsonSerializer.Deserialize<DeltaConnectionInfo>(File.ReadAllText(path), options)
               ?? throw new InvalidOperationException("Празен файл с връзка: " + path);
    }

    /// <summary>Същата връзка, но към друга база — фирмите на един сървър са различни бази.</summary>
    public DeltaConnectionInfo WithDatabase(string database) => new()
    {
        Server = Server,
        Port = Port,
        Database = database,
        WindowsAuth = WindowsAuth,
        User = User,
        Password = Password,
        Encrypt = Encrypt,
    };

    public string ConnectionString
    {
        get
        {
            var builder = new SqlConnectionStringBuilder
            {
                // Портът се добавя като 'сървър,порт', освен ако сървърът вече съдържа порт или име на инстанция.
                DataSource = Port > 0 && !Server.Contains(',') && !Server.Contains('\\')
                    ? $"{Server},{Port}"
                    : Server,
                InitialCatalog = string.IsNullOrWhiteSpace(Database) ? "master" : Database,
                Encrypt = Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
                ApplicationName = "Saftifikator",
                // Връзката е само за четене.
                ApplicationIntent = ApplicationIntent.ReadOnly,
                ConnectTimeout = 15,
            };
            // With Windows authentication, User and Password are never put into the string.
            if (WindowsAuth)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = User;
                builder.Password = Password;
            }
            return builder.ConnectionString;
        }
    }
}
