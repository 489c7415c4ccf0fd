using System.Collections.Concurrent;

namespace PublisherBackend.ShopManagement.Locking;

/// <summary>
/// In-process locks by key: the lock is held until the returned object is disposed.
/// </summary>
public class ShopLocker : IShopLocker
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public Task<IDisposable> TryLockProductById(Guid productId) => Lock($"product:{productId}");

    public Task<IDisposable> TryLockOrderById(Guid orderId) => Lock($"order:{orderId}");

    public Task<IDisposable> TryLockProductsForReorder() => Lock("products:reorder");

    private async Task<IDisposable> Lock(string key)
    {
        var semaphore = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync();
        return new Releaser(semaphore);
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        public void Dispose() => semaphore.Release();
    }
}
