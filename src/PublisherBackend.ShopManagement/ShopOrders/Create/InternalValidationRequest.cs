/*
 * Carries the customer, loaded product, publisher and admin flag for internal order validation.
 */
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Create;

public sealed record InternalValidationRequest(string CustomerId, PublisherBackend.Storage.Models.Shop.ShopProduct Product, Guid PublisherId, bool RequestedFromAdmin);
