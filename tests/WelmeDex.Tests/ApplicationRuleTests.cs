using WelmeDex.Application.Caching;
using WelmeDex.Application.Concurrency;

namespace WelmeDex.Tests;

public sealed class ApplicationRuleTests
{
    [Fact]
    public async Task OrderLockKeepsASecondCallerOutUntilReleased()
    {
        var locks = new OrderLockService(TimeSpan.FromMilliseconds(100));
        var held = await locks.AcquireAsync("ORDER-1");

        await Assert.ThrowsAsync<OrderLockTimeoutException>(() => locks.AcquireAsync("order-1"));
        await using (await locks.AcquireAsync("ORDER-2"))
        {
        }

        await held.DisposeAsync();
        await using var again = await locks.AcquireAsync("ORDER-1");
    }

    [Fact]
    public async Task ManyLocksTakenInOneOrderAndReleasedWhenOneTimesOut()
    {
        var locks = new OrderLockService(TimeSpan.FromMilliseconds(100));
        var busy = await locks.AcquireAsync("B");

        await Assert.ThrowsAsync<OrderLockTimeoutException>(() => locks.AcquireManyAsync(["C", "A", "B"]));
        await busy.DisposeAsync();

        await using var all = await locks.AcquireManyAsync(["C", "A", "B", "a"]);
        await Assert.ThrowsAsync<OrderLockTimeoutException>(() => locks.AcquireAsync("C"));
    }

    [Fact]
    public async Task IdempotencyKeepsAResultUntilItExpires()
    {
        var cache = new IdempotencyService(TimeSpan.FromMilliseconds(150));
        cache.Store("pay-1", 42m);

        Assert.True(cache.TryGet<decimal>(" pay-1 ", out var stored));
        Assert.Equal(42m, stored);
        Assert.False(cache.TryGet<string>("pay-1", out _));

        await Task.Delay(300);
        Assert.False(cache.TryGet<decimal>("pay-1", out _));
    }

    [Fact]
    public async Task LicenseCacheExpiresAndCanBeInvalidated()
    {
        var cache = new LicenseCacheService(TimeSpan.FromMilliseconds(150));
        cache.Store(" lic-1 ", false, "revoked", "  ");
        cache.Store("LIC-2", true, "active");

        Assert.True(cache.TryGet("LIC-1", out var entry));
        Assert.False(entry!.IsAllowed);
        Assert.Null(entry.Reason);
        cache.Invalidate("lic-2");
        Assert.False(cache.TryGet("LIC-2", out _));

        await Task.Delay(300);
        Assert.False(cache.TryGet("LIC-1", out _));
    }
}
