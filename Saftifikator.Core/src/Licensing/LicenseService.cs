using System.Net.Http;
using System.Text;
using System.Text.Json;
using Zalvavia.Licensing;

namespace Saftifikator.Core.Licensing;

/// <summary>
/// The licence of this installation: the stored signed licence or trial registration, kept in the shared data
/// folder, and the talks with the licence server (activation, renewal, trial registration). The licence only
/// gates the writing of a new SAF-T file (<see cref="SaftService.SaveMonthly"/>).
/// </summary>
public sealed class LicenseService(string? server = null)
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static string LicenseFile => Path.Combine(AppPaths.Data, "license.sig");
    static string DemoFile => Path.Combine(AppPaths.Data, "demo.txt");
    static string InstallFile => Path.Combine(AppPaths.Data, "install-id.txt");

    LicensePayload? _payload;
    string? _verifyError;
    DateTimeOffset? _demoRegistered;

    public event Action? Changed;

    public LicenseStatus Status => LicenseLadder.Evaluate(_payload, _verifyError, MachineMatches(_payload), _demoRegistered, DateTimeOffset.UtcNow);

    /// <summary>The server's last answer to a renewal or registration; null before the first.</summary>
    public string? LastRenewMessage { get; private set; }

    /// <summary>This installation's id, made once and kept in the shared data folder.</summary>
    public string InstallId
    {
        get
        {
            if (File.Exists(InstallFile)) return File.ReadAllText(InstallFile).Trim();
            Directory.CreateDirectory(AppPaths.Data);
            var id = Guid.NewGuid().ToString("N");
            File.WriteAllText(InstallFile, id);
            return id;
        }
    }

    /// <summary>Reads the stored licence and trial registration.</summary>
    public void Load()
    {
        _payload = null;
        _verifyError = null;
        if (File.Exists(LicenseFile)) _payload = SignedLicense.Verify(File.ReadAllText(LicenseFile), out _verifyError);
        _demoRegistered = File.Exists(DemoFile) && DateTimeOffset.TryParse(File.ReadAllText(DemoFile).Trim(), out var at) ? at : null;
        Changed?.Invoke();
    }

    /// <summary>Activates with the licence number; a refusal is thrown with the server's reason.</summary>
    public async Task ActivateAsync(string number)
    {
        var answer = await AskAsync("activate", LicenseNumber.Format(number));
        if (!answer.Ok) throw new InvalidOperationException(answer.Message);
        Store(LicenseFile, answer.License ?? "");
    }

    /// <summary>Confirms the licence with the server.</summary>
    /// <returns>Null when confirmed, else the message (also in <see cref="LastRenewMessage"/>).</returns>
    public async Task<string?> RenewAsync(bool byUser = false)
    {
        string? message;
        try
        {
            var answer = await AskAsync("renew", _payload?.LicenseNo);
            if (answer.Ok && answer.License is { Length: > 0 } license) Store(LicenseFile, license);
            message = answer.Ok ? null : answer.Message;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            message = "Няма връзка със сървъра за лицензи: " + e.Message;
        }
        LastRenewMessage = message ?? "лицензът е потвърден.";
        AppLog.Info($"Проверка на лиценза{(byUser ? " (от потребителя)" : "")}: {LastRenewMessage}");
        Changed?.Invoke();
        return message;
    }

    /// <summary>Registers this installation for the trial; the trial starts when the server accepts.</summary>
    public async Task RegisterDemoAsync(bool byUser)
    {
        var answer = await AskAsync("register-demo", null);
        LastRenewMessage = answer.Ok ? "пробният срок е регистриран." : answer.Message;
        AppLog.Info("Регистрация на пробната инсталация: " + LastRenewMessage);
        if (answer.Ok) Store(DemoFile, (answer.RegisteredUtc ?? DateTimeOffset.UtcNow).ToString("o"));
        else Changed?.Invoke();
        if (!answer.Ok && byUser) throw new InvalidOperationException(answer.Message);
    }

    void Store(string file, string text)
    {
        Directory.CreateDirectory(AppPaths.Data);
        File.WriteAllText(file, text);
        Load();
    }

    sealed record Answer(bool Ok, string Message, string? License, DateTimeOffset? RegisteredUtc);

    async Task<Answer> AskAsync(string what, string? licenseNo)
    {
        var baseUrl = (server ?? AppSettings.Load().LicenseServer).TrimEnd('/');
        var body = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["licenseNo"] = licenseNo, ["installId"] = InstallId, ["machine"] = Machine(), ["version"] = SaftifikatorProduct.Version,
        });
        using var response = await Http.PostAsync($"{baseUrl}/{what}", new StringContent(body, Encoding.UTF8, "application/json"));
        var text = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<Answer>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? throw new JsonException("Празен отговор от сървъра за лицензи.");
    }

    /// <summary>The parts of this machine's fingerprint.</summary>
    static List<string> Machine() => [Environment.MachineName, Environment.UserDomainName, Environment.ProcessorCount.ToString()];

    static int MachineMatches(LicensePayload? payload) => payload is null ? 0 : Machine().Count(payload.Machine.Contains);
}
