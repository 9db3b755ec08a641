namespace Pelratix.Client.Preferences;

/// <summary>
/// Where a device keeps its copies of an account, each kept beside the vault
/// itself.
/// </summary>
/// <param name="Vault">Where the device's own account is kept.</param>
public sealed record DevicePaths(string Vault)
{
    /// <summary>
    /// Where a guest account is kept, beside the vault with <c>-2</c> added to
    /// its name.
    /// </summary>
    public string GuestVault =>
        Path.Combine(
            Path.GetDirectoryName(Vault) ?? string.Empty,
            Path.GetFileNameWithoutExtension(Vault) + "-2" + Path.GetExtension(Vault));

    /// <summary>
    /// Where a temporary copy of an account is kept, beside the vault with
    /// <c>-3</c> added to its name.
    /// </summary>
    public string TemporaryVault =>
        Path.Combine(
            Path.GetDirectoryName(Vault) ?? string.Empty,
            Path.GetFileNameWithoutExtension(Vault) + "-3" + Path.GetExtension(Vault));
}
