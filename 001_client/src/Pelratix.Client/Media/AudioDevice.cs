namespace Pelratix.Client.Media;

/// <param name="Id">The device's identifier.</param>
/// <param name="Label">What the device calls itself, which may be empty.</param>
public sealed record AudioDevice(string Id, string Label);
