using System.Buffers.Binary;
using Pelratix.Core.Ratchets;

namespace Pelratix.Core.Envelopes;

public sealed partial record Envelope
{
    /// <summary>
    /// The ratchet header as it is carried: session, a flag for the introduction, the introduction
    /// when there is one, the sender's point and both counters, big-endian. <see cref="TryReadRatchet"/> reads it back.
    /// </summary>
    private byte[] RatchetBytes()
    {
        RatchetHeader header = Ratchet;
        // Without an introduction the header is 8 + 1 + 65 + 4 + 4 = 82 bytes. With one it grows
        // by 69 to 151.
        byte[] bytes = new byte[RatchetLength + (header.Introduction is null ? 0 : IntroductionLength)];
        Span<byte> span = bytes;
        // Only the first 8 session bytes are carried, so Session must hold at least 8.
        header.Session.AsSpan(0, 8).CopyTo(span);
        // Byte 8 is the introduction flag. It stays 0 when there is none.
        int position = 9;
        if (header.Introduction is { } introduction)
        {
            span[8] = 1;
            introduction.Ephemeral.CopyTo(span[position..]);
            BinaryPrimitives.WriteUInt32BigEndian(span[(position + PointLength)..], introduction.PrekeyId);
            position += IntroductionLength;
        }

        header.Point.CopyTo(span[position..]);
        BinaryPrimitives.WriteUInt32BigEndian(span[(position + PointLength)..], header.PreviousCount);
        BinaryPrimitives.WriteUInt32BigEndian(span[(position + PointLength + 4)..], header.Number);
        return bytes;
    }
}
