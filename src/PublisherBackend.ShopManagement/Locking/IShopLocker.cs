/*
 * Asynchronous locks per product, per order, or for reorders, each returned as an IDisposable.
 */
namespace PublisherBackend.ShopManagement.Locking;

public interface IShopLocker
{
    Task<IDisposable> TryLockProductById(Guid productId);
    Task<IDisposable> TryLockOrderById(Guid orderId);
    Task<IDisposable> TryLockProductsForReorder();
}
