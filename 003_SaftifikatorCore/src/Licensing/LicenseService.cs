namespace Saftifikator.Core.Licensing;

public sealed class LicenseService
{
    public LicenseStatus Status => throw new NotImplementedException();
    public event Action? Changed;
    public string InstallId => throw new NotImplementedException();
    public string? LastRenewMessage => throw new NotImplementedException();
    public void Load() => Changed?.Invoke();
    public Task ActivateAsync(string number) => throw new NotImplementedException();
    public Task<string?> RenewAsync(bool byUser = false) => throw new NotImplementedException();
    public Task RegisterDemoAsync(bool byUser) => throw new NotImplementedException();
}
