namespace Pelratix.UI.Contacts;

/// <summary>Where verifying a contact stands.</summary>
public enum VerifyStage
{
    Compare,
    Mismatch,
    Verified,
}
