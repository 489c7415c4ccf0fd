// Stand-in for the back end's promo code module: promo code groups with their count of codes left, kept in memory.
using System.Collections.Concurrent;
using MediatR;

namespace PublisherBackend.PromoCode.Contracts
{
    public sealed record PromoCodeGroup(Guid Id, Guid PublisherId, string Name, int AvailableCount, bool IsActive);

    public class InMemoryPromoCodes
    {
        internal readonly ConcurrentDictionary<Guid, PromoCodeGroup> Groups = new();

        public Guid AddGroup(Guid publisherId, string name, int availableCount, bool isActive = true)
        {
            var group = new PromoCodeGroup(Guid.NewGuid(), publisherId, name, availableCount, isActive);
            Groups[group.Id] = group;
            return group.Id;
        }
    }
}

namespace PublisherBackend.PromoCode.Contracts.PromoCodes.GetAvailableCount
{
    public sealed record Query(Guid PublisherId, List<Guid> PromoCodeGroupIds) : IRequest<List<ResultElement>>;

    public sealed record ResultElement(Guid PromoCodeGroupId, string Name, int Count);

    public class QueryHandler(InMemoryPromoCodes promoCodes) : IRequestHandler<Query, List<ResultElement>>
    {
        public Task<List<ResultElement>> Handle(Query request, CancellationToken cancellationToken) =>
            Task.FromResult(promoCodes.Groups.Values
                .Where(x => x.PublisherId == request.PublisherId && request.PromoCodeGroupIds.Contains(x.Id))
                .Select(x => new ResultElement(x.Id, x.Name, x.AvailableCount))
                .ToList());
    }
}

namespace PublisherBackend.PromoCode.Contracts.PromoCodeGroups.CheckGroupExistence
{
    public sealed class Command(Guid publisherId, Guid groupId, bool verifyActive) : IRequest<bool>
    {
        public Guid PublisherId { get; } = publisherId;
        public Guid GroupId { get; } = groupId;
        public bool VerifyActive { get; } = verifyActive;
    }

    public class CommandHandler(InMemoryPromoCodes promoCodes) : IRequestHandler<Command, bool>
    {
        public Task<bool> Handle(Command request, CancellationToken cancellationToken) =>
            Task.FromResult(promoCodes.Groups.TryGetValue(request.GroupId, out var group)
                            && group.PublisherId == request.PublisherId
                            && (group.IsActive || !request.VerifyActive));
    }
}
