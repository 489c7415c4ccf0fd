using MediatR;

namespace PublisherBackend.ShopManagement.Contracts.ShopOrders.PerfectFit.DeleteWhenCustomerFailRegistration;

/// <summary>
/// Asks to delete a customer's orders for one publisher; the handler returns no value.
/// </summary>
public sealed record Command(Guid PublisherId, string CustomerId) : IRequest;
