using System.IO;
using System.Collections.Concurrent;

namespace Pelratix.Client.Media;

/// <summary>
/// The Call Signs, rendered: a handful of pitched sounds nobody wrote down,
/// so the same on every platform — and so a host can play them with
/// platforms own player, VoIP mixer and audio session, without a line of audio
/// code. Each is a bell strike — a pitched tone with a second overtone decaying faster than the first, so
/// it chimes rather than beeps — except the ringback, which is held.
///
/// Rendered once, on first asking, then held as immutable bytes: a signature
/// is the same every time it rings, and cannot drift.
/// </summary>
public static class Tones
{
    /// <summary>The sample rate of every signature here, in samples a second.</summary>
    public const int Rate = 22050;

    /// <summary>The pitch the ringback is laid against, in hertz.</summary>
    public const double RingbackPitch = 425;

    /// <summary>How quickly a bell strike swells. Abrupt written down is a click, not a note.</summary>
    private const double Attack = 0.005;

    /// <summary>How gently anything is lifted from, and how softly a held tone stops.</summary>
    private const double Edge = 0.015;

    /// <summary>The second overtone a bell is built from — under half of the first, so it rings rather than buzzes.</summary>
    private const double Overtone = 0.3;

    private static readonly ConcurrentDictionary<Sound, byte[]> Made = new();

    /// <summary>The sound, as a WAV file — the format every platform can play without a codec.</summary>
    public static byte[] Of(Sound sound) => Made.GetOrAdd(sound, static made =>
        Wave(Render(ScoreOf(made)), Rate));

    /// <summary>The samples, framed: a 44-byte header above sixteen-bit, mono, little-endian PCM.</summary>
    public static byte[] Wave(ReadOnlySpan<short> samples, int rate)
    {
        var data = samples.Length * 2;
        var wave = new byte[44 + data];
        using var header = new BinaryWriter(new MemoryStream(wave));
        header.Write("RIFF"u8);
        header.Write(wave.Length - 8);
        header.Write("WAVEfmt "u8);
        header.Write(16);
        header.Write((short)1); // Uncompressed PCM.
        header.Write((short)1); // One channel.
        header.Write(rate);
        header.Write(rate * 2);  // Two bytes a frame.
        header.Write((short)2);
        header.Write((short)16);
        header.Write("data"u8);
        header.Write(data);

        // Little-endian on every platform that runs this, so the samples go across as they are.
        foreach (var sample in samples) header.Write(sample);
        return wave;
    }

    /// <summary>Where each sound begins, where it ends, and how it rings.</summary>
    private static Score ScoreOf(Sound sound) => sound switch
    {
        Sound.Ringtone =>
            new Score(3, new[]
                {
                    Bell(0.0, 784, 0.22, 0.14), Bell(0.16, 1047, 0.22, 0.14), Bell(0.32, 1319, 0.22, 0.2),
                    Bell(0.80, 784, 0.22, 0.14), Bell(0.96, 1047, 0.22, 0.14), Bell(1.12, 1319, 0.22, 0.2)
                }),
        Sound.Ringback =>
            new Score(5, [Held(0, 1, RingbackPitch, Overtone)]),
        Sound.Connected =>
            new Score(0.9, new[] { Bell(0.00, 659, Overtone, 0.10), Bell(0.10, 988, Overtone, 0.12) }),
        Sound.Ended =>
            new Score(1.2, new[] { Bell(0.00, 988, 0.28, 0.10), Bell(0.14, 659, 0.28, 0.10), Bell(0.28, 494, 0.28, 0.14) }),
        Sound.Received =>
            new Score(0.8, new[] { Bell(0.0, 1175, 0.16, 0.1), Bell(0.08, 1568, 0.14, 0.12) }),
        Sound.Sent =>
            new Score(0.45, new[] { Bell(0.0, 1047, 0.12, 0.04), Bell(0.05, 1568, 0.12, 0.06) }),
        _ => throw new ArgumentOutOfRangeException(nameof(sound), sound, null)
    };

    private static Note Bell(double at, double frequency, double loudness, double fade) =>
        new(at, 6 * fade, frequency, loudness, fade);

    private static Note Held(double at, double length, double frequency, double loudness) =>
        new(at, length, frequency, loudness, 0);

    /// <summary>The strikes, mixed onto one timeline and clamped once — the sum of every note.</summary>
    private static short[] Render(Score score)
    {
        var mix = new double[(int)(score.Length * Rate)];
        foreach (var note in score.Notes)
            Strike(mix, note);
        return mix.Select(level => (short)Math.Round(Math.Clamp(level, -1, 1) * short.MaxValue)).ToArray();
    }

    private static void Strike(double[] mix, Note note)
    {
        var start = (int)(note.At * Rate);
        var count = Math.Min((int)(note.Length * Rate), mix.Length - start);
        for (var i = 0; i < count; i++)
        {
            var time = i / Convert.ToDouble(Rate);
            var phase = 2 * Math.PI * note.Frequency * time;
            var tone = note.IsHeld
                ? Math.Sin(phase) * Edges(time, note.Length)
                : (Math.Sin(phase) + Overtone * Math.Sin(2 * phase) * Math.Exp(-time / note.Fade))
                  * Math.Exp(-time / note.Fade)
                  * Edges(time, note.Length, Attack);
            mix[start + i] += note.Loudness * tone;
        }
    }

    /// <summary>A ramp at each end, shorter than the note itself — so a strike never clicks between notes.</summary>
    private static double Edges(double time, double length, double rise = Edge) =>
        Math.Min(1, Math.Min(time / rise, (length - time) / Edge));

    /// <summary>A sound as how long it lasts and the <paramref name="Notes"/> it is made of, in seconds.</summary>
    private sealed record Score(double Length, IReadOnlyList<Note> Notes);

    /// <summary>One struck tone: start time, length, pitch, loudness, and how fast it dies away.</summary>
    private readonly record struct Note(double At, double Length, double Frequency, double Loudness, double Fade)
    {
        /// <summary>A note held flat to the end, with a soft edge: a tone nobody struck, that must not click when it stops.</summary>
        public bool IsHeld => Fade == 0;
    }
}
