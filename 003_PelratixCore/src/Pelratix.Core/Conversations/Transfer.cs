using System;
using Pelratix.Core.Identities;

namespace Pelratix.Core.Conversations;

/// <summary>
/// Represents the delivery of a Message to one Member.
/// </summary>
public sealed record Transfer(Guid Id, Guid Message, Address Member, Delivery Delivery);
