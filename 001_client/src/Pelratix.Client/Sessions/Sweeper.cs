using Microsoft.Extensions.Logging;

namespace Pelratix.Client.Sessions;

/// <summary>
/// Runs the retransmit sweep: on its own at a fixed interval, and again ahead of time
/// whenever asked to through <see cref="SweepIn"/>.
/// </summary>
internal sealed class Sweeper : IDisposable
{
   private readonly Func<Task> _sweep;
   private readonly ILogger? _log;
   private readonly TimeProvider _clock;
   private readonly ITimer _timer;
   private readonly Lock _timers = new();

   private ITimer? _ahead;
   private bool _isStopped;

   // 0 while nothing is sweeping, 1 while one is: a sweep that starts while another still runs
   // does nothing.
   private int _isSweeping;

   public Sweeper(TimeProvider clock, TimeSpan every, Func<Task> sweep, ILogger? log) {
      _sweep = sweep;
      _log = log;
      _clock = clock;
      _timer = clock.CreateTimer(_ => Background.Forget(SweepOnceAsync(), _log, "The sweep"),
                                 null,
                                 every,
                                 every);
   }

   /// <summary>
   /// Sweeps once, after <paramref name="wait"/>; a later call, before that, replaces this one.
   /// </summary>
   /// <param name="wait">When to sweep, counting from now.</param>
   public void SweepIn(TimeSpan wait) {
      using(_timers.EnterScope()) {
         if(_isStopped)
            return;

         _ahead?.Dispose();
         _ahead = _clock.CreateTimer(_ => Background.Forget(SweepOnceAsync(), _log, "The sweep"),
                                     null,
                                     wait,
                                     Timeout.InfiniteTimeSpan);
      }
   }

   public void Dispose() {
      using(_timers.EnterScope()) {
         _isStopped = true;
         _timer.Dispose();
         _ahead?.Dispose();
      }
   }

   private async Task SweepOnceAsync() {
      if(Interlocked.Exchange(ref _isSweeping, 1) == 1)
         return;

      try {
         await _sweep();
      }
      finally {
         Volatile.Write(ref _isSweeping, 0);
      }
   }
}
