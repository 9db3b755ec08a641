using System.Text;

namespace Pelratix.Core.Identities;

/// The devices allowed to act on the identity's behalf, signed by its long-lived key.
///
/// Each statement's <c>Version</c> rises by one and no version repeats, so a
/// verifier that keeps the highest version it has seen also rejects a replay.
/// The statement is not signed forever: it expires, and the device re-signs it
/// before then while it still holds the directory. Lose the directory and the
/// identity is gone; that is the price of skipping servers.
public sealed record DeviceList(
  Address Owner,
  ulong Version,
  DateTimeOffset IssuedAt,
  IReadOnlyList<Device> Linked,
  byte[] Signature
) {
  /// How long an answer stays current.
  ///
  /// A month, so a bystander at the keyboard outlives their welcome: the accidental
  /// "yes, that's me" runs out on its own. Other protocols answer this question
  /// with revocation lists, which cost every device forever to answer one device's
  /// once. Expiry costs a verification that was needed anyway.
  public static readonly TimeSpan ValidFor = TimeSpan.FromDays(30);

  /// After this much of its life has gone, a device with the directory re-signs,
  /// leaving most of its life as slack for the day its directory is unavailable.
  public static readonly TimeSpan RenewAfter = TimeSpan.FromDays(7);

  /// <summary>
  /// The primary device is not counted here, so Devices yields at most three ids.
  /// </summary>
  public const int MaxLinked = 2;

  /// <summary>
  /// A statement issued up to one day ahead of the local clock is still accepted.
  /// </summary>
  private static readonly TimeSpan Skew = TimeSpan.FromDays(1);

  private static readonly byte[] Domain = "pelratix/devices/v2"u8.ToArray();

  /// An identity no device has yet vouched for.
  public static DeviceList None(Address owner) => new(
    owner, 0,
    DateTimeOffset.UnixEpoch,
    Array.Empty<Device>(),
    Array.Empty<byte>()
  );

  /// A statement signed by the identity itself, vouching for the given devices.
  public static async Task<DeviceList> SignAsync(
    Identity owner,
    ulong version,
    IReadOnlyList<Device> linked,
    DateTimeOffset issuedAt
  )
  {
    // A list longer than MaxLinked throws before anything is signed.
    ArgumentOutOfRangeException.ThrowIfGreaterThan(linked.Count, MaxLinked);

    // The encoded instant keeps milliseconds, so the signed instant must too.
    var at = DateTimeOffset.FromUnixTimeMilliseconds(issuedAt.ToUnixTimeMilliseconds());

    return new(
      owner.Address, version, at, linked,
      await owner.SignAsync(Statement(owner.Address, version, at, linked))
    );
  }

  /// - Returns: Whether the statement was signed by this identity's keys,
  ///            and names no more devices than the format allows.
  public async Task<bool> IsSignedByAsync(PublicKeys owner)
  {
    // Owner and count are checked before the costlier signature verification.
    if (!owner.Matches(Owner) || Linked.Count > MaxLinked) return false;

    // Version 0 with no devices is the unsigned None list. It is accepted without a signature.
    if (Version == 0 && Linked.Count == 0) return true;

    return await owner.VerifiesAsync(
      Statement(Owner, Version, IssuedAt, Linked), Signature
    );
  }

  /// Whether the statement is still current at this instant.
  public bool IsCurrentAt(DateTimeOffset now) =>
    Version == 0 || (
      IssuedAt - now <= Skew && now - IssuedAt < ValidFor
    );

  /// Whether a device that still holds the directory should renew now.
  public bool IsDueAt(DateTimeOffset now) => Linked.Count > 0
    && now - IssuedAt >= RenewAfter;

  /// The statement, or nothing when it has lapsed.
  public DeviceList CurrentAt(DateTimeOffset now) =>
    IsCurrentAt(now) ? this : None(Owner);

  /// Every device the list currently vouches for.
  public IEnumerable<DeviceId> Devices =>
    [DeviceId.Primary, .. Linked.Select(device => device.Id)];

  /// The keys that prove to this list that <c>device</c> is its device.
  /// Nothing, for a device the list never vouched for or one it has taken back.
  public PublicKeys? KeysOf(DeviceId device, PublicKeys identity) =>
    device.IsPrimary ? identity : Linked
      .FirstOrDefault(linked => linked.Id == device)
      ?.Keys;

  /// The next statement, with this device added, signed by the identity.
  public Task<DeviceList> WithAsync(
    Identity owner, Device device, DateTimeOffset now
  ) => SignAsync(
    owner, Version + 1,
    [.. Linked.Where(linked => linked.Id != device.Id), device],
    now
  );

  /// The next statement, with this device removed, signed by the identity.
  public Task<DeviceList> WithoutAsync(
    Identity owner, DeviceId device, DateTimeOffset now
  ) => SignAsync(
    owner, Version + 1,
    Linked.Where(linked => linked.Id != device).ToArray(),
    now
  );

  /// The same membership under the next version, signed by the identity.
  public Task<DeviceList> RenewAsync(Identity owner, DateTimeOffset now) =>
    SignAsync(owner, Version + 1, Linked, now);

  /// <summary>
  /// The signature is appended with no length prefix, so Decode treats everything after the
  /// statement as signature.
  /// </summary>
  public byte[] Encode()
  {
    var statement = Statement(Owner, Version, IssuedAt, Linked);
    var signature = Signature;

    var encoded = new byte[statement.Length + signature.Length];
    var cursor = 0;

    statement.CopyTo(encoded.AsSpan(cursor, statement.Length)); cursor += statement.Length;
    signature.CopyTo(encoded.AsSpan(cursor, signature.Length)); cursor += signature.Length;

    return encoded;
  }

  public static DeviceList? FromBase64(string encoded)
  {
    var bytes = Primitives.Encoded.FromBase64(encoded);

    return bytes == null ? null : Decode(bytes);
  }

  public static DeviceList? Decode(ReadOnlySpan<byte> bytes)
  {
    try
    {
      // Decode does not verify. The result must still pass IsSignedByAsync.
      if (!bytes.StartsWith(Domain)) return null;

      var cursor = Domain.Length;

      if (!Address.TryParse(
        Encoding.ASCII.GetString(bytes.Slice(cursor, Address.Length)),
        out var owner
      )) return null;

      cursor += Address.Length;

      var version = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(
        bytes.Slice(cursor)
      );
      cursor += sizeof(ulong);

      var issuedAt = DateTimeOffset.FromUnixTimeMilliseconds(
        System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(bytes.Slice(cursor))
      );
      cursor += sizeof(long);

      // One byte carries the count. More than MaxLinked is refused before any device is read.
      var count = bytes[cursor++];
      if (count > MaxLinked) return null;

      var linked = new List<Device>();

      for (var index = 0; index < count; index++)
      {
        var id = new DeviceId(
          System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(cursor))
        );
        cursor += sizeof(uint);

        var signing = Read(bytes, ref cursor);
        var agreement = Read(bytes, ref cursor);
        var name = Encoding.UTF8.GetString(Read(bytes, ref cursor));

        var linkedAt = DateTimeOffset.FromUnixTimeMilliseconds(
          System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(bytes.Slice(cursor))
        );
        cursor += sizeof(long);

        // The primary is implied by the identity itself, so a listed primary id makes the whole
        // list invalid.
        if (id.IsPrimary || !PublicKeys.TryRead(signing, agreement, out var keys))
          return null;

        linked.Add(new(id, keys, name, linkedAt));
      }

      // The signature's length is not checked here.
      return new(owner, version, issuedAt, linked, bytes.Slice(cursor).ToArray());
    }
    catch (Exception exception) when (
      exception is ArgumentOutOfRangeException or IndexOutOfRangeException
    ) { return null; }
  }

  /// <summary>
  /// The length is a 2-byte big-endian value, at most 65,535.
  /// </summary>
  private static byte[] Read(ReadOnlySpan<byte> bytes, ref int cursor)
  {
    var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(
      bytes.Slice(cursor)
    );

    var value = bytes.Slice(cursor + 2, length).ToArray();

    cursor += 2 + length;

    return value;
  }

  /// What the identity signs when it vouches for its devices.
  ///
  /// Two bytes carry the length of each variable-length field.
  internal static byte[] Statement(
    Address owner, ulong version, DateTimeOffset issuedAt,
    IReadOnlyList<Device> linked
  )
  {
    // The layout is: domain, owner, version (8), issuedAt (8), count (1), then per device an id
    // (4), three length-prefixed fields and linkedAt (8). Decode reads exactly Address.Length
    // owner bytes, so the round trip needs Symbols of that length.
    var statement = new List<byte>(Domain);

    statement.AddRange(Encoding.ASCII.GetBytes(owner.Symbols));

    // One scratch buffer is reused for every number. Each AddRange copies the bytes out before the
    // buffer is overwritten.
    var number = new byte[sizeof(ulong)];

    System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(number, version);
    statement.AddRange(number);

    System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(
      number.AsSpan(0, sizeof(long)), issuedAt.ToUnixTimeMilliseconds()
    );
    statement.AddRange(number.AsSpan(0, sizeof(long)).ToArray());

    statement.Add((byte)linked.Count);

    foreach (var device in linked)
    {
      System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(
        number.AsSpan(0, sizeof(uint)), device.Id.Value
      );
      statement.AddRange(number.AsSpan(0, sizeof(uint)).ToArray());

      Lengthed(statement, device.Keys.Signing);
      Lengthed(statement, device.Keys.Agreement);
      Lengthed(statement, Encoding.UTF8.GetBytes(device.Name));

      System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(
        number.AsSpan(0, sizeof(long)), device.LinkedAt.ToUnixTimeMilliseconds()
      );
      statement.AddRange(number.AsSpan(0, sizeof(long)).ToArray());
    }

    return statement.ToArray();
  }

  private static void Lengthed(List<byte> statement, byte[] value)
  {
    var length = new byte[2];

    // The ushort cast wraps values of 65,536 bytes or more, and Decode would then misread every
    // field after it.
    System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)value.Length);

    statement.AddRange(length);
    statement.AddRange(value);
  }
}
