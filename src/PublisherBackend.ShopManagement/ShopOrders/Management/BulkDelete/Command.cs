/*
 * Request to delete several shop orders of one publisher, with counts returned.
 */
using MediatR;
using Core.Contracts;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.BulkDelete;

public sealed record Command(List<Guid> Ids, Guid PublisherId) : IRequest<TotalAndAffectedCounts>;
