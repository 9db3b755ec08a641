namespace Pelratix.Client.Relay;

/// <summary>
/// The address of the relay every user registers with, unless that user chose a different
/// one.
/// </summary>
public static class DefaultRelay {
   public static string Address { get; set; } = "https://messaging-gateway.example";
}
