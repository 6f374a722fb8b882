namespace ProductiveInbox.Core.Caching;

/// <summary>
/// Serializes work per key using a fixed array of stripe semaphores, so two concurrent callers for the same
/// cache key run the factory once (the remainder wait and read the cached value). A fixed stripe count bounds
/// memory and avoids removal races a per-key SemaphoreSlim dictionary would need.
/// </summary>
internal sealed class KeyedSemaphore
{
    private readonly SemaphoreSlim[] _stripes;

    public KeyedSemaphore(int stripeCount = 64)
    {
        if (stripeCount < 1)
        {
            // A count below one is raised to one so the modulo below never divides by zero.
            stripeCount = 1;
        }

        _stripes = new SemaphoreSlim[stripeCount];
        for (var i = 0; i < stripeCount; i++)
        {
            _stripes[i] = new SemaphoreSlim(1, 1);
        }
    }

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default)
    {
        var semaphore = GetStripe(key);
        await semaphore.WaitAsync(cancellationToken);
        return new Releaser(semaphore);
    }

    private SemaphoreSlim GetStripe(string key)
    {
        // Masking the sign bit keeps the index non-negative; unrelated keys may share a stripe and
        // then wait on each other.
        var hash = StringComparer.Ordinal.GetHashCode(key) & int.MaxValue;
        return _stripes[hash % _stripes.Length];
    }

    private sealed class Releaser : IDisposable
    {
        private SemaphoreSlim? _semaphore;

        public Releaser(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent, so a double dispose never releases the semaphore
            // twice.
            Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }
}
