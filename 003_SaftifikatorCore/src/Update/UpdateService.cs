namespace Saftifikator.Core.Update;

public sealed class UpdateInfo
{
    public string? Version { get; init; }
    public bool Ready { get; init; }
    public string Message { get; init; } = "";
}

public sealed class UpdateService
{
    public bool LastApplyFailed => throw new NotImplementedException();
    public Task<UpdateInfo?> CheckAsync(bool byUser) => throw new NotImplementedException();
    public UpdateInfo? ReadyToApplyAtStart() => throw new NotImplementedException();
    public void Apply(UpdateInfo info) => throw new NotImplementedException();
}
