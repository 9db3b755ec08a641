namespace Pelratix.Protocol;

/// <summary>Which push transport a device token belongs to.</summary>
public enum PushPlatform
{
    /// <summary>
    /// Numbered implicitly from zero; inserting or reordering members shifts later values.
    /// </summary>
    ApnsVoip,
    Apns,
    Fcm,
    WebPush,
}
