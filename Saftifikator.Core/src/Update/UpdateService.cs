using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Saftifikator.Core.Update;

/// <summary>What a check for a new version found.</summary>
public sealed class UpdateInfo
{
    /// <summary>The newer version; null when there is none.</summary>
    public string? Version { get; init; }
    /// <summary>Downloaded and verified: it is installed at the next start.</summary>
    public bool Ready { get; init; }
    /// <summary>The sentence for the user.</summary>
    public string Message { get; init; } = "";
    internal string? Installer { get; init; }
}

/// <summary>
/// Checks the update server's feed (feed.json: version and installer file), downloads a newer installer while the
/// user works and keeps it only when КУРТАКОВ ТРЕЙД ООД signed it (Authenticode, valid chain); the next start
/// runs it. Files live under the shared data folder.
/// </summary>
public sealed class UpdateService(string? server = null)
{
    const string Signer = "КУРТАКОВ ТРЕЙД ООД";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    static string Folder => Path.Combine(AppPaths.Data, "Updates");
    static string PendingFile => Path.Combine(Folder, "pending.json");
    static string AppliedFile => Path.Combine(Folder, "applied.txt");

    sealed record Feed(string Version, string Installer);

    /// <summary>The last apply did not take: the program was still open elsewhere.</summary>
    public bool LastApplyFailed => File.Exists(AppliedFile) && ReadyToApplyAtStart() is not null;

    /// <returns>Null when a quiet check could not run; for a check by the user always an answer.</returns>
    public async Task<UpdateInfo?> CheckAsync(bool byUser)
    {
        Feed feed;
        try
        {
            var baseUrl = (server ?? AppSettings.Load().UpdateServer).TrimEnd('/');
            feed = JsonSerializer.Deserialize<Feed>(await Http.GetStringAsync(baseUrl + "/feed.json"), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? throw new JsonException("Празен feed.json.");
            if (!IsNewer(feed.Version)) return new UpdateInfo { Message = $"Имате най-новата версия ({SaftifikatorProduct.Version})." };
            if (ReadyToApplyAtStart() is { } ready && ready.Version == feed.Version) return ready;

            Directory.CreateDirectory(Folder);
            var installer = Path.Combine(Folder, Path.GetFileName(feed.Installer));
            using (var download = await Http.GetStreamAsync(baseUrl + "/" + feed.Installer))
            using (var file = File.Create(installer))
                await download.CopyToAsync(file);

            if (!SignedByMaker(installer))
            {
                File.Delete(installer);
                var refused = $"Версия {feed.Version} е свалена, но не е приета: не е подписана от {Signer}.";
                AppLog.Info(refused);
                return new UpdateInfo { Version = feed.Version, Message = refused };
            }
            File.WriteAllText(PendingFile, JsonSerializer.Serialize(new Feed(feed.Version, installer)));
            File.Delete(AppliedFile);
            return ReadyInfo(feed.Version, installer);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException or FormatException)
        {
            AppLog.Info("Проверката за нова версия не стана: " + e.Message);
            return byUser ? new UpdateInfo { Message = "Няма връзка със сървъра за обновления: " + e.Message } : null;
        }
    }

    /// <summary>A downloaded, verified newer version waiting to be installed; null when there is none.</summary>
    public UpdateInfo? ReadyToApplyAtStart()
    {
        if (!File.Exists(PendingFile)) return null;
        var pending = JsonSerializer.Deserialize<Feed>(File.ReadAllText(PendingFile));
        if (pending is null || !IsNewer(pending.Version) || !File.Exists(pending.Installer))
        {
            File.Delete(PendingFile);
            File.Delete(AppliedFile);
            return null;
        }
        return ReadyInfo(pending.Version, pending.Installer);
    }

    static UpdateInfo ReadyInfo(string version, string installer) => new()
    {
        Version = version, Ready = true, Installer = installer,
        Message = $"Версия {version} е свалена и ще се сложи при следващото пускане на програмата.",
    };

    /// <summary>Starts the new version's installer; the program then closes.</summary>
    public void Apply(UpdateInfo info)
    {
        File.WriteAllText(AppliedFile, info.Version);
        Process.Start(new ProcessStartInfo(info.Installer!) { UseShellExecute = true });
    }

    static bool IsNewer(string version) => Version.Parse(version) > Version.Parse(SaftifikatorProduct.Version);

    /// <summary>Authenticode: the installer's signer is the maker and its certificate chain is valid.</summary>
    static bool SignedByMaker(string path)
    {
        try
        {
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            using var chain = new X509Chain();
            return certificate.GetNameInfo(X509NameType.SimpleName, false).Contains(Signer) && chain.Build(certificate);
        }
        catch (Exception e)
        {
            AppLog.Info($"Подписът на {Path.GetFileName(path)} не се потвърди: {e.Message}");
            return false;
        }
    }
}
