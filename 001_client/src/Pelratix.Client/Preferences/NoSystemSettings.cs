namespace Pelratix.Client.Preferences;

/// <summary>A device with nothing to open: nothing is offered.</summary>
public sealed class NoSystemSettings : ISystemSettings
{
    /// <inheritdoc />
    public bool CanOpen => false;

    /// <inheritdoc />
    public Task OpenAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
