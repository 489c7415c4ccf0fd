// Stand-in for the back end's receipt module: customers' receipts kept in memory, summed into accumulated
// cashback and into the amount of receipts made within campaigns.
using System.Collections.Concurrent;
using MediatR;

namespace PublisherBackend.ReceiptManagement.Contracts;

public sealed record Receipt(Guid PublisherId, string CustomerId, string Currency, long Amount, long Cashback, string? CampaignCode);

public class InMemoryReceipts
{
    internal readonly ConcurrentBag<Receipt> Receipts = new();

    public void Add(Receipt receipt) => Receipts.Add(receipt);
}

public static class GetAccumulatedCustomerCashback
{
    public sealed record Query(Guid PublisherId, string CustomerId, string Currency) : IRequest<long>;

    public class QueryHandler(InMemoryReceipts receipts) : IRequestHandler<Query, long>
    {
        public Task<long> Handle(Query request, CancellationToken cancellationToken) =>
            Task.FromResult(receipts.Receipts
                .Where(x => x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId && x.Currency == request.Currency)
                .Sum(x => x.Cashback));
    }
}

public static class GetCustomerCampaignsReceiptsAmount
{
    public sealed record Query(Guid PublisherId, string CustomerId) : IRequest<long>;

    public class QueryHandler(InMemoryReceipts receipts) : IRequestHandler<Query, long>
    {
        public Task<long> Handle(Query request, CancellationToken cancellationToken) =>
            Task.FromResult(receipts.Receipts
                .Where(x => x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId && x.CampaignCode != null)
                .Sum(x => x.Amount));
    }
}
