// Stand-in for the back end's fraud report module: reports on customers kept in memory, red (blocked) or green (trusted).
using System.Collections.Concurrent;
using Core.Antifraud;
using MediatR;

namespace PublisherBackend.FraudReportManagement.Contracts
{
    using PublisherBackend.FraudReportManagement.Contracts.Get;

    public enum FraudReportColor
    {
        Red,
        Green
    }

    public class InMemoryFraudReports
    {
        internal readonly ConcurrentBag<(Guid PublisherId, ResultElement Report)> Reports = new();

        public void Add(Guid publisherId, FraudReportEntityType entityType, string value, FraudReportColor color) =>
            Reports.Add((publisherId, new ResultElement(entityType, value, color)));
    }

    public static class GetCustomerFraudReports
    {
        public sealed record Query(Guid PublisherId, string CustomerId) : IRequest<Result>;

        public sealed record Result(bool HasRed, bool HasGreen);

        public class QueryHandler(InMemoryFraudReports fraudReports) : IRequestHandler<Query, Result>
        {
            public Task<Result> Handle(Query request, CancellationToken cancellationToken)
            {
                var colors = fraudReports.Reports
                    .Where(x => x.PublisherId == request.PublisherId && x.Report.EntityType == FraudReportEntityType.Customer && x.Report.Value == request.CustomerId)
                    .Select(x => x.Report.Color)
                    .ToList();
                return Task.FromResult(new Result(colors.Contains(FraudReportColor.Red), colors.Contains(FraudReportColor.Green)));
            }
        }
    }
}

namespace PublisherBackend.FraudReportManagement.Contracts.Get
{
    public sealed record ResultElement(FraudReportEntityType EntityType, string Value, FraudReportColor Color);

    public sealed record Query(Guid PublisherId, Dictionary<FraudReportEntityType, List<string>> Entities) : IRequest<List<ResultElement>>;

    public class QueryHandler(InMemoryFraudReports fraudReports) : IRequestHandler<Query, List<ResultElement>>
    {
        public Task<List<ResultElement>> Handle(Query request, CancellationToken cancellationToken) =>
            Task.FromResult(fraudReports.Reports
                .Where(x => x.PublisherId == request.PublisherId
                            && request.Entities.TryGetValue(x.Report.EntityType, out var values) && values.Contains(x.Report.Value))
                .Select(x => x.Report)
                .ToList());
    }
}
