namespace Pelratix.Client.Locking;

/// <summary>
/// For where there is no biometric support at all — remembers nothing, and never
/// offers to.
/// </summary>
internal sealed class NoBiometrics : IBiometrics
{
    /// <inheritdoc/>
    public BiometryKind Kind => BiometryKind.None;

    /// <inheritdoc/>
    public bool IsRemembered => false;

    /// <inheritdoc/>
    public Task<bool> RememberAsync(string passcode, PromptText prompt, CancellationToken cancellationToken)
        => Task.FromResult(false);

    /// <inheritdoc/>
    public Task<string?> RecallAsync(PromptText prompt, CancellationToken cancellationToken)
        => Task.FromResult<string?>(null);

    /// <inheritdoc/>
    public void Forget()
    {
    }
}
