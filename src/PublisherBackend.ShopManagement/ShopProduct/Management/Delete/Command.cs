/*
 * MediatR request with no result, naming a shop product and its owning publisher.
 */
using MediatR;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.Delete;

public sealed record Command(Guid Id, Guid PublisherId) : IRequest;
