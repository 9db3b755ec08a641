using Pelratix.Core.Identities;

using System.Threading;

namespace Pelratix.UI.Chats;

/* A person who is typing a message to this device: a hint that holds until its
   timer runs out. */
internal sealed record Typist(
    Address Address,
    ITimer Until,
    int Hint);
