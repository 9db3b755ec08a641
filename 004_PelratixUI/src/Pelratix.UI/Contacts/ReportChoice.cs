using Pelratix.Protocol;

namespace Pelratix.UI.Contacts;

/// <summary>What a report sends: why, and whether the person is blocked as well.</summary>
public sealed record ReportChoice(ReportReason Reason, bool IsBlocking);
