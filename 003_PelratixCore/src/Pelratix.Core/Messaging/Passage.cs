using System;
using System.Linq;
using System.Threading;

namespace Pelratix.Core.Messaging;

/// <summary>Where a piece of work reports while it goes through something limited, and whether it may stop.</summary>
internal readonly record struct Passage(IProgress<double>? Progress, CancellationToken Stopped)
{
    public static Passage Unwatched => default;

    /// <summary>Has somebody said to stop?</summary>
    public bool IsStopped => Stopped.IsCancellationRequested;

    /// <summary>The same Passage, reporting into part.</summary>
    public Passage Through(IProgress<double> part) => this with { Progress = part };
}

/// <summary>One progress for many parts that finish in any order.</summary>
/// <remarks>
/// Reading across blocks can finish the eighth before the second, and one progress per part would
/// say so in turn. Each part keeps its own from then on, and the whole only ever moves forward.
/// </remarks>
internal sealed class Share
{
    private readonly Action<double> _tell;
    private readonly Lock _gate = new();
    private readonly double[] _gone;
    private int _taken;

    public Share(int parts, Action<double> tell)
    {
        _tell = tell;
        _gone = new double[Math.Max(parts, 1)];
    }

    /// <summary>The progress for one of the parts the construction counted, in any order.</summary>
    public IProgress<double> Next() => new Part(this, Interlocked.Increment(ref _taken) - 1);

    private void Tell(int part, double gone)
    {
        double whole;
        lock (_gate)
        {
            if (part >= _gone.Length) return;
            _gone[part] = Math.Clamp(gone, _gone[part], 1);
            whole = _gone.Sum() / _gone.Length;
        }
        _tell(whole);
    }

    private sealed class Part(Share whole, int index) : IProgress<double>
    {
        public void Report(double value) => whole.Tell(index, value);
    }
}
