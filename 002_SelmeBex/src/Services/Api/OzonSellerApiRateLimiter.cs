namespace SelmeBex.Services.Api;

/// <summary>
/// Скоординированный бюджет запросов к одному кабинету Ozon. Граница лимита живёт не
/// в отдельной операции, а в общем обработчике HTTP-адаптера.
/// </summary>
public sealed class OzonSellerApiRateLimiter
{
    /// <summary>Минимальный интервал между запросами кабинета.</summary>
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromMilliseconds(600);

    /// <summary>Потолок адаптивного отката.</summary>
    public static readonly TimeSpan MaximumInterval = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Серия удачных ответов, после которой интервал снова делится надвое.
    /// </summary>
    public const int SuccessesBeforeRelease = 4;

    /// <summary>
    /// All state is guarded by _gate, because one instance is shared by every concurrent request of
    /// an account.
    /// </summary>
    private readonly object _gate = new();
    private TimeSpan _interval = MinimumInterval;
    private int _successStreak;
    private DateTimeOffset _nextAllowedAt = DateTimeOffset.MinValue;

    /// <summary>Текущий интервал между запросами кабинета.</summary>
    public TimeSpan Interval
    {
        get
        {
            lock (_gate)
                return _interval;
        }
    }

    /// <summary>
    /// Резервирует ближайший временной слот и возвращает ожидание до него.
    /// </summary>
    public TimeSpan Reserve(DateTimeOffset now)
    {
        lock (_gate)
        {
            // Slots are handed out back to back. Three calls at the same instant with a 600 ms
            // interval wait 0, 600 and 1200 ms. Reserving moves the next slot even if the caller
            // never sends.
            var slot = now > _nextAllowedAt ? now : _nextAllowedAt;
            _nextAllowedAt = slot + _interval;
            return slot - now;
        }
    }

    /// <summary>
    /// Ответ 429 удваивает интервал кабинета (не выше потолка) и отодвигает ближайший слот.
    /// </summary>
    public void RegisterThrottled(DateTimeOffset now)
    {
        lock (_gate)
        {
            _successStreak = 0;
            // Successive 429s grow the interval to 1.2, 2.4, 4.8 and 9.6 s, then stop at the 12 s
            // cap. The next slot only moves later, never earlier.
            var doubled = TimeSpan.FromTicks(_interval.Ticks * 2);
            _interval = doubled > MaximumInterval ? MaximumInterval : doubled;
            var notBefore = now + _interval;
            if (notBefore > _nextAllowedAt)
                _nextAllowedAt = notBefore;
        }
    }

    /// <summary>
    /// После серии удачных ответов интервал уменьшается вдвое, но не ниже минимального.
    /// </summary>
    public void RegisterSuccess()
    {
        lock (_gate)
        {
            // At the minimum no streak is kept, so successes there do not count toward a later
            // release.
            if (_interval <= MinimumInterval)
            {
                _successStreak = 0;
                return;
            }

            if (++_successStreak < SuccessesBeforeRelease)
                return;

            _successStreak = 0;
            // Four successes in a row at 9.6 s give 4.8 s. At 1 s the half, 0.5 s, is raised to
            // 0.6 s.
            var halved = TimeSpan.FromTicks(_interval.Ticks / 2);
            _interval = halved < MinimumInterval ? MinimumInterval : halved;
        }
    }
}
