using System.Linq;
using System.Security.Cryptography;

namespace Pelratix.Core.Envelopes;

/// <summary>What one sender has sent in one conversation, recorded from the point of view of one
/// recipient. This is what holds a person to having only ever said one thing.</summary>
public sealed class Chain
{
    public const int Window = 512;

    private readonly SortedDictionary<ulong, ChainLink> _links;

    public Chain() : this([]) { }

    public Chain(IEnumerable<ChainLink> links) =>
        _links = new SortedDictionary<ulong, ChainLink>(links.ToDictionary(link => link.Sequence));

    public IReadOnlyList<ChainLink> Links => [.. _links.Values];

    public IReadOnlyList<ulong> Missing
    {
        get
        {
            if (_links.Count == 0)
            {
                return Array.Empty<ulong>();
            }

            var high = _links.Keys.Last();
            var low = _links.Keys.First();
            var start = low == 1 || _links.Count == Window ? low : 1UL;
            var first = Math.Max(start, high >= Window ? high - Window + 1 : 1UL);
            return Enumerable.Range(0, (int)(high - first + 1))
                .Select(offset => first + (ulong)offset)
                .Where(sequence => !_links.ContainsKey(sequence))
                .ToList();
        }
    }

    /// <summary>Judges an envelope against the chain and records it when it is new and consistent.</summary>
    public ChainVerdict Accept(Envelope envelope)
    {
        var link = new ChainLink(envelope.Sequence, envelope.Hash(), envelope.Previous);
        var verdict = Judge(link);
        if (verdict is ChainVerdict.InOrder or ChainVerdict.AfterGap or ChainVerdict.Late)
        {
            Record(link);
        }
        return verdict;
    }

    /// <summary>Marks, inside the window, one sequence that no envelope ever arrived for, so the
    /// chain can move on and name the hole. False where no such mark may be made: at or above the
    /// highest link, where a link is already known, and below a full window.</summary>
    public bool Withdraw(ulong sequence)
    {
        if (_links.Count == 0 || sequence == 0 || sequence >= _links.Keys.Last() || _links.ContainsKey(sequence))
        {
            return false;
        }
        if (sequence < _links.Keys.First() && _links.Count == Window)
        {
            return false;
        }
        Record(ChainLink.Withdrawn(sequence));
        return true;
    }

    private ChainVerdict Judge(ChainLink link)
    {
        if (link.Sequence == 0 || _links.Count > 0 && link.Sequence < _links.Keys.First() && _links.Count == Window)
        {
            // Everything below a full window is gone.
            return ChainVerdict.Expired;
        }
        if (_links.TryGetValue(link.Sequence, out var known))
        {
            if (known.IsWithdrawn)
            {
                return ChainVerdict.Withdrawn;
            }
            return known.Hash.AsSpan().SequenceEqual(link.Hash) ? ChainVerdict.Duplicate : ChainVerdict.Forked;
        }
        if (Contradicts(link))
        {
            return ChainVerdict.Forked;
        }

        var head = _links.Count == 0 ? 0UL : _links.Keys.Last();
        if (link.Sequence < head)
        {
            return ChainVerdict.Late;
        }
        return link.Sequence == head + 1 ? ChainVerdict.InOrder : ChainVerdict.AfterGap;
    }

    /// <summary>Whether the envelope's own claims disagree with the neighbouring links already
    /// recorded; withdrawn neighbours pin nothing.</summary>
    private bool Contradicts(ChainLink link)
    {
        if (link.Sequence == 1 && !link.Previous.AsSpan().SequenceEqual(ChainHead.Origin.Hash))
        {
            return true;
        }
        if (_links.TryGetValue(link.Sequence - 1, out var before) && !before.IsWithdrawn &&
            !before.Hash.AsSpan().SequenceEqual(link.Previous))
        {
            return true;
        }
        return _links.TryGetValue(link.Sequence + 1, out var after) && !after.IsWithdrawn &&
               !after.Previous.AsSpan().SequenceEqual(link.Hash);
    }

    private void Record(ChainLink link)
    {
        _links[link.Sequence] = link;
        while (_links.Count > Window)
        {
            _links.Remove(_links.Keys.First());
        }
    }
}

/// <summary>One position in a sender's chain. One sequence has at most one hash; a second one is a
/// fork. A withdrawal is a link too, marked by an all-zero hash.</summary>
public sealed record ChainLink(ulong Sequence, byte[] Hash, byte[] Previous)
{
    public bool IsWithdrawn => Hash.AsSpan().SequenceEqual(ChainHead.Origin.Hash);

    public static ChainLink Withdrawn(ulong sequence) => new(sequence, new byte[ChainHead.HashLength], new byte[ChainHead.HashLength]);
}

/// <summary>Where a sender's chain stood after the last envelope. Carried in the next one, which is
/// what makes a dropped envelope visible on the very next message after it.</summary>
public sealed record ChainHead(ulong Sequence, byte[] Hash)
{
    public const int HashLength = 32;

    /// <summary>Every sender's chain reads 0/this before its first envelope: what Previous must
    /// hold on sequence 1, and the hash a withdrawal carries.</summary>
    public static ChainHead Origin { get; } = new(0, new byte[HashLength]);

    public ChainHead After(Envelope envelope) => new(envelope.Sequence, envelope.Hash());
}
