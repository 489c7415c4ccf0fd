// Stand-in for the shop order executor's contract: the message it takes from the bus for an approved order.
namespace PublisherBackend.ShopOrderExecutor.Contracts.ShopOrderApproved;

public sealed record Event(Guid ShopOrderId, string CustomerId, string Currency, Guid PublisherId);
