// Stand-in for the back end's balance calculation module: customers' balances by currency, kept in memory,
// with a lock per customer balance.
using System.Collections.Concurrent;

namespace PublisherBackend.BalanceCalculation;

public interface ICustomerBalanceCalculator
{
    Task<IDisposable> TryLockCustomerBalance(string customerId, Guid publisherId);
    Task IncrementCustomerBalance(string customerId, string currency, long amount, Guid publisherId);
    Task<Dictionary<string, long>> GetCustomerBalance(string customerId, Guid publisherId, bool withoutCache);
}

public class InMemoryCustomerBalanceCalculator : ICustomerBalanceCalculator
{
    private readonly ConcurrentDictionary<(Guid, string), Dictionary<string, long>> _balances = new();
    private readonly ConcurrentDictionary<(Guid, string), SemaphoreSlim> _locks = new();

    public async Task<IDisposable> TryLockCustomerBalance(string customerId, Guid publisherId)
    {
        var semaphore = _locks.GetOrAdd((publisherId, customerId), _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync();
        return new Releaser(semaphore);
    }

    public Task IncrementCustomerBalance(string customerId, string currency, long amount, Guid publisherId)
    {
        var balance = _balances.GetOrAdd((publisherId, customerId), _ => new Dictionary<string, long>());
        lock (balance)
            balance[currency] = balance.GetValueOrDefault(currency) + amount;
        return Task.CompletedTask;
    }

    public Task<Dictionary<string, long>> GetCustomerBalance(string customerId, Guid publisherId, bool withoutCache)
    {
        var balance = _balances.GetOrAdd((publisherId, customerId), _ => new Dictionary<string, long>());
        lock (balance)
            return Task.FromResult(new Dictionary<string, long>(balance));
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        public void Dispose() => semaphore.Release();
    }
}
