/*
 * Loads and saves one Windows user's settings as indented JSON in that user's roaming application
 * data folder, so each user has their own file, unlike the shared folder in AppPaths.Data. The
 * password is only stored as Base64 of ProtectedData output for the current user. The Effective*
 * and HasConnection values are worked out on each read and are not serialized. ToConnection turns
 * the stored fields into the database connection.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Saftifikator.Core.Checks;
using Saftifikator.Core.Delta;

namespace Saftifikator.Core;

/// <summary>
/// The settings of one Windows user: a JSON file in the user's settings folder. The password is kept
/// encrypted for the Windows user (ProtectedData, CurrentUser).
/// </summary>
public sealed class AppSettings
{
    public string Server { get; set; } = "localhost";
    public int Port { get; set; }
    public bool WindowsAuth { get; set; } = true;
    public string User { get; set; } = "";
    /// <summary>The password, encrypted for the Windows user, in Base64; "" when none.</summary>
    public string ProtectedPassword { get; set; } = "";
    public string Database { get; set; } = "";
    public string DatabaseTitle { get; set; } = "";
    public string VatFilesFolder { get; set; } = "";
    public string ProfilesFolder { get; set; } = "";
    public string OutputFolder { get; set; } = "";
    /// <summary>The maker's licence server.</summary>
    public string LicenseServer { get; set; } = "https://license.zalvavia.example/";
    /// <summary>The maker's update server.</summary>
    public string UpdateServer { get; set; } = "https://update.zalvavia.example/";

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Saftifikator", "settings.json");

    /// <summary>
    /// An empty setting is kept empty rather than replaced, so it keeps following the default
    /// location; for example, an empty OutputFolder gives MyDocuments\Saftifikator.
    /// </summary>
    [JsonIgnore] public string EffectiveVatFilesFolder => VatFilesFolder.Length > 0 ? VatFilesFolder : VatFiles.DefaultRoot;
    [JsonIgnore] public string EffectiveProfilesFolder => ProfilesFolder.Length > 0 ? ProfilesFolder : AppPaths.Companies;
    [JsonIgnore] public string EffectiveOutputFolder => OutputFolder.Length > 0 ? OutputFolder
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Saftifikator");

    /// <summary>
    /// A server or database of only spaces counts as missing; port and credentials are not checked
    /// here.
    /// </summary>
    [JsonIgnore] public bool HasConnection => Server.Trim().Length > 0 && Database.Trim().Length > 0;

    /// <summary>A missing file gives the defaults.</summary>
    public static AppSettings Load() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings()
        : new AppSettings();

    public void Save()
    {
        // The folder is created first because File.WriteAllText fails when the directory does not
        // exist.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// CurrentUser scope means only the same Windows user can decrypt; another user's encrypted
    /// value makes Unprotect throw a CryptographicException.
    /// </summary>
    public string GetPassword() => ProtectedPassword.Length == 0 ? ""
        : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), null, DataProtectionScope.CurrentUser));

    public void SetPassword(string password) => ProtectedPassword = password.Length == 0 ? ""
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// With Windows authentication the stored password is not decrypted at all, and an empty one is
    /// passed.
    /// </summary>
    public DeltaConnectionInfo ToConnection() => new()
    {
        Server = Server,
        Port = Port,
        Database = Database,
        WindowsAuth = WindowsAuth,
        User = User,
        Password = WindowsAuth ? "" : GetPassword(),
    };
}
