namespace PublisherBackend.ShopManagement.Locking;

/// <summary>
/// In-process locks by key: the lock is held until the returned object is disposed.
/// A key's semaphore is kept only while someone holds or waits for it.
/// </summary>
public class ShopLocker : IShopLocker
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new();

    /// <summary>
    /// Despite the Try prefix, these wait with no timeout and return only once the lock is held.
    /// </summary>
    public Task<IDisposable> TryLockProductById(Guid productId) => Lock($"product:{productId}");

    public Task<IDisposable> TryLockOrderById(Guid orderId) => Lock($"order:{orderId}");

    public Task<IDisposable> TryLockProductsForReorder() => Lock("products:reorder");

    private async Task<IDisposable> Lock(string key)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            // For an absent key, entry is default, so Users starts at 0 and becomes 1.
            semaphore = _locks.TryGetValue(key, out var entry) ? entry.Semaphore : new SemaphoreSlim(1, 1);
            // The count rises before waiting, so Release never drops a semaphore that someone is
            // still queued on.
            _locks[key] = (semaphore, entry.Users + 1);
        }
        await semaphore.WaitAsync();
        return new Releaser(this, key, semaphore);
    }

    private void Release(string key, SemaphoreSlim semaphore)
    {
        lock (_locks)
        {
            // Users counts holders plus waiters. At zero the entry is removed and the next Lock
            // creates a fresh semaphore.
            var users = _locks[key].Users - 1;
            if (users == 0) _locks.Remove(key);
            else _locks[key] = (semaphore, users);
        }
        // Runs after the count is updated and outside the dictionary lock.
        semaphore.Release();
    }

    private sealed class Releaser(ShopLocker locker, string key, SemaphoreSlim semaphore) : IDisposable
    {
        public void Dispose() => locker.Release(key, semaphore);
    }
}
