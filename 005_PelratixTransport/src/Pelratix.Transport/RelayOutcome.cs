using Pelratix.Protocol;
using System.Diagnostics.CodeAnalysis;

namespace Pelratix.Transport;

/// <summary>
/// Why a relay exchange did not produce a usable answer.
/// </summary>
public enum RelayFailure { Unreachable, NotARelay, OtherProtocol, WrongName, Refused }

/// <summary>
/// The outcome of one exchange with a relay: its <see cref="RelayStatus"/> on
/// success, otherwise a <see cref="RelayFailure"/>. An outdated relay yields a
/// <see cref="RelayFailure.OtherProtocol"/> failure that still carries the
/// relay's status.
/// </summary>
public sealed record RelayOutcome
{
    RelayOutcome(RelayStatus? status, RelayFailure? failure)
    {
        Status = status;
        Failure = failure;
    }

    /// <summary>The relay’s status. Always set on success; on failure only for an outdated relay.</summary>
    public RelayStatus? Status { get; }

    /// <summary>What went wrong. Null exactly when the exchange succeeded.</summary>
    public RelayFailure? Failure { get; }

    [MemberNotNullWhen(true, nameof(Status))]
    [MemberNotNullWhen(false, nameof(Failure))]
    public bool IsSuccess => Failure is null;

    /// <summary>A success, carrying the relay’s status.</summary>
    public static RelayOutcome Success(RelayStatus status) => new(status, null);

    /// <summary>A `failure` that says nothing about the relay’s status.</summary>
    public static RelayOutcome Failed(RelayFailure failure) => new(null, failure);

    /// <summary>
    /// A <see cref="RelayFailure.OtherProtocol"/> failure that still carries
    /// the relay’s status.
    /// </summary>
    public static RelayOutcome Outdated(RelayStatus status) =>
        new(status, RelayFailure.OtherProtocol);
}
