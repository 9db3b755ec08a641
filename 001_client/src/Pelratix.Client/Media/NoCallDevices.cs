namespace Pelratix.Client.Media;

/// <summary>Silent by default. A host can list its own inputs and outputs.</summary>
public sealed class NoCallDevices : ICallDevices
{
    public Task<CallDevices> ListAsync(CancellationToken cancellationToken) =>
        Task.FromResult(CallDevices.None);

    public Task UseMicrophoneAsync(string? id, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task UseSpeakerAsync(string? id, CancellationToken cancellationToken) => Task.CompletedTask;
}
