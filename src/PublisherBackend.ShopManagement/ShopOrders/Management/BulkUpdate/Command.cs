/*
 * Request to set the check and/or commitment status on many orders of one publisher, with null
 * statuses passed on as null.
 */
using MediatR;
using PublisherBackend.Storage.Models.Shop;
using Core.Contracts;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.BulkUpdate;

public sealed record Command(
    List<Guid> Ids,
    Guid PublisherId,
    ShopOrderCheckStatus? CheckStatus,
    ShopOrderCommitmentStatus? CommitmentStatus) : IRequest<TotalAndAffectedCounts>;
