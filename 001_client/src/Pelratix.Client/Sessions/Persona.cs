namespace Pelratix.Client.Sessions;

/// <summary>What kind of account this session is, which decides what editing it may do.</summary>
internal enum Persona
{
    Owner,
    Guest,
    /// <summary>
    /// Lives in memory only; locking erases it instead (see LivesInMemoryOnly).
    /// </summary>
    Burner,
    Temporary,

    /// <summary>A temporary account kept past its window — still everything a temporary account is.</summary>
    KeptTemporary,
    /// <summary>A temporary account opened for once, with no lifetime: it lives in memory only.</summary>
    TemporaryBurner
}
