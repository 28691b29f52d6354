using System;
using System.Threading;

namespace Valtalix.Agent.Core.Broker;

/// <summary>
/// An auditable overall deadline for the token shim so that it cannot hang beyond this time,
/// even if the SCM delays service activation or a backend stalls.
/// </summary>
public static class ShimTimeout
{
    /// <summary>The overall deadline for a token request (20 seconds).</summary>
    public static readonly TimeSpan Default = TimeSpan.FromSeconds(20);
}

/// <summary>
/// Watchdog thread that monitors the total time of a token request and invokes the timeout
/// action (usually <see cref="Environment.Exit"/>) when a certain deadline is reached.
/// 
/// <para>The watchdog runs independently of the main shim thread, guaranteeing that the process
/// ends within the requested deadline.</para>
/// </summary>
/// <remarks>
/// <para>Используйте: Создайте экземпляр перед началом асинхронного запроса и вызовите <see cref="TryComplete"/>
/// при успешном получении результата. Метод <see cref="Dispose"/> завершает работу watchdog-потока.</para>
/// <para>Инварианты: Deadline покрывает весь request (запрос + ожидание ответа); watchdog-поток
/// не является основным потоком и не навязывает в нём задержки.</para>
/// <para>Ошибки: При превышении deadline вызывается переданное действие onTimeout.</para>
/// <para>Потоки: watchdog-поток — background thread, не препятствует завершению процесса.</para>
/// </remarks>
public sealed class TokenShimWatchdog : IDisposable
{
    private readonly Thread _thread;
    private readonly Action _onTimeout;
    private readonly ManualResetEventSlim _completedSignal = new();
    private readonly object _gate = new();
    /// <summary>
    /// Set to 1 by whichever of TryComplete, the timeout path or Dispose gets there first. This
    /// makes onTimeout run at most once and never after a successful TryComplete.
    /// </summary>
    private int _completed;
    private bool _disposed;

    /// <summary>Создаёт и запускает watchdog-поток с переданным deadline.</summary>
    /// <param name="timeout">Максимальное время выполнения. Поддерживаются значения от нуля до <see cref="int.MaxValue"/> миллисекунд.</param>
    /// <param name="onTimeout">Действие при достижении deadline (обычно <see cref="Environment.Exit(int)"/>).</param>
    public TokenShimWatchdog(TimeSpan timeout, Action onTimeout)
    {
        // Checked here so a bad value throws to the caller instead of on the background thread.
        // Negative values, including Timeout.InfiniteTimeSpan, are rejected.
        if (timeout < TimeSpan.Zero || timeout.TotalMilliseconds > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(timeout), timeout, "The watchdog deadline must be from zero to int.MaxValue milliseconds.");
        _onTimeout = onTimeout;
        // A background thread does not keep the process alive once the shim's foreground work
        // ends.
        _thread = new Thread(() => WaitForTimeout(timeout))
        {
            IsBackground = true,
            Name = "Valtalix token shim watchdog"
        };
        _thread.Start();
    }

    /// <summary>Отмечает выполнение как успешное: watchdog больше не вызовет действие по таймауту.</summary>
    /// <returns><see langword="true"/> при первом успешном завершении; <see langword="false"/> если deadline уже наступил.</returns>
    /// <remarks>Потокобезопасно. После <see cref="Dispose"/> всегда возвращает <see langword="false"/>.</remarks>
    public bool TryComplete()
    {
        lock (_gate)
        {
            // Holding the lock shared with Dispose means Set never runs on an event that Dispose
            // has disposed.
            if (_disposed || Interlocked.CompareExchange(ref _completed, 1, 0) != 0) return false;
            _completedSignal.Set();
            return true;
        }
    }

    private void WaitForTimeout(TimeSpan timeout)
    {
        if (_completedSignal.Wait(timeout)) return;
        // The wait can time out just as TryComplete succeeds. This compare-exchange decides a
        // single winner, so a completed request never triggers onTimeout.
        if (Interlocked.CompareExchange(ref _completed, 1, 0) == 0)
        {
            _onTimeout();
        }
    }

    /// <summary>Освобождает ресурсы и останавливает watchdog-поток (если нужно — ждёт его завершения).</summary>
    /// <remarks>Потокобезопасно; повторные вызовы игнорируются.</remarks>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            Interlocked.Exchange(ref _completed, 1);
            _completedSignal.Set();
        }

        // onTimeout runs on this thread. Joining itself from a Dispose called inside onTimeout
        // would deadlock.
        if (!ReferenceEquals(Thread.CurrentThread, _thread))
        {
            // Set only wakes a pending wait. Join also waits for an onTimeout that is already
            // running to finish.
            _thread.Join();
        }

        lock (_gate)
        {
            _completedSignal.Dispose();
        }
    }
}
