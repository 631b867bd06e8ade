/*
 * Serializes work per order id using one single-slot semaphore per trimmed, case-insensitive id;
 * each semaphore is created on first use and kept afterwards. AcquireAsync waits up to
 * DefaultTimeout and returns a handle whose disposal frees the slot. AcquireManyAsync takes
 * several ids in one sorted order, so callers locking overlapping sets always queue on shared ids
 * in the same sequence.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace WelmeDex.Application.Concurrency;

public sealed class OrderLockService
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.OrdinalIgnoreCase);

    public OrderLockService() : this(TimeSpan.FromSeconds(5)) { }

    public OrderLockService(TimeSpan defaultTimeout)
    {
        DefaultTimeout = defaultTimeout;
    }

    public TimeSpan DefaultTimeout { get; }

    public async Task<IAsyncDisposable> AcquireAsync(string orderId, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeOrderId(orderId);
        var semaphore = _locks.GetOrAdd(normalized, _ => new SemaphoreSlim(1, 1));
        // WaitAsync returns false on timeout, which becomes OrderLockTimeoutException. It throws
        // instead if the token is cancelled.
        var acquired = await semaphore.WaitAsync(DefaultTimeout, cancellationToken).ConfigureAwait(false);
        if (!acquired)
            throw new OrderLockTimeoutException(normalized, DefaultTimeout);

        return new Releaser(semaphore);
    }

    public async Task<IAsyncDisposable> AcquireManyAsync(
        IEnumerable<string> orderIds,
        CancellationToken cancellationToken = default)
    {
        // For example, [" b", "A", "a"] trims to b, A, a. Distinct keeps A and b, with the first
        // spelling winning, and sorting gives A then b.
        var ordered = orderIds
            .Select(NormalizeOrderId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var acquired = new Stack<IAsyncDisposable>();
        try
        {
            foreach (var orderId in ordered)
                acquired.Push(await AcquireAsync(orderId, cancellationToken).ConfigureAwait(false));

            return new CompositeReleaser(acquired.ToArray());
        }
        catch
        {
            // If a later wait times out or is cancelled, the slots already taken are released
            // newest first before rethrowing, so none stay held.
            while (acquired.TryPop(out var releaser))
                await releaser.DisposeAsync().ConfigureAwait(false);

            throw;
        }
    }

    private static string NormalizeOrderId(string orderId)
    {
        if (string.IsNullOrWhiteSpace(orderId))
            throw new ArgumentException("Order id is required.", nameof(orderId));

        return orderId.Trim();
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IAsyncDisposable
    {
        private int _disposed;

        public ValueTask DisposeAsync()
        {
            // Interlocked.Exchange turns a second dispose into a no-op, so each acquisition
            // releases its semaphore at most once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                semaphore.Release();

            return ValueTask.CompletedTask;
        }
    }

    private sealed class CompositeReleaser(IReadOnlyList<IAsyncDisposable> releasers) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            foreach (var releaser in releasers)
                await releaser.DisposeAsync().ConfigureAwait(false);
        }
    }
}

public sealed class OrderLockTimeoutException : TimeoutException
{
    public OrderLockTimeoutException(string orderId, TimeSpan timeout)
        : base($"Order '{orderId}' is busy after waiting {timeout.TotalSeconds:0.#} seconds.")
    {
        OrderId = orderId;
        Timeout = timeout;
    }

    public string OrderId { get; }
    public TimeSpan Timeout { get; }
}
