/*
 * MediatR request with no response value, carrying a publisher id, a list of ids and optional
 * BeforeId and AfterId.
 */
using MediatR;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.Reorder;

public sealed record Command(
    Guid PublisherId,
    List<Guid> Ids,
    Guid? BeforeId,
    Guid? AfterId) : IRequest;
