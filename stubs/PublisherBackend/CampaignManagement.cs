// Stand-in for the back end's campaign module: campaign infos read from the Campaigns table.
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;

namespace PublisherBackend.CampaignManagement.Contracts.Campaigns.GetInfos;

public sealed record Query(Guid PublisherId, List<string> Codes) : IRequest<List<ResultElement>>;

public sealed record ResultElement(string Code, string Name);

public class QueryHandler(PublisherBackendDbContext dbContext) : IRequestHandler<Query, List<ResultElement>>
{
    public Task<List<ResultElement>> Handle(Query request, CancellationToken cancellationToken) =>
        dbContext.Campaigns.AsNoTracking()
            .Where(x => x.PublisherId == request.PublisherId && request.Codes.Contains(x.Code))
            .Select(x => new ResultElement(x.Code, x.Name))
            .ToListAsync(cancellationToken);
}
