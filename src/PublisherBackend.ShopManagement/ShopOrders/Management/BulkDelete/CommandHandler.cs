/*
 * Deletes shop orders one at a time by sending a single-order delete command per id through
 * MediatR. It logs and skips any order whose delete throws. It returns how many ids were given and
 * how many deletes finished.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using PublisherBackend.ShopManagement.ShopOrders.Management.Delete;
using Core.Contracts;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.BulkDelete;

public class CommandHandler : IRequestHandler<Command, TotalAndAffectedCounts>
{
    private readonly IMediator _mediator;
    private readonly ILogger<CommandHandler> _logger;

    public CommandHandler(IMediator mediator, ILogger<CommandHandler> logger)
    {
        _mediator = mediator;
        _logger = logger;
    }

    public async Task<TotalAndAffectedCounts> Handle(Command request, CancellationToken cancellationToken)
    {
        // The total counts every id as given, duplicates included, and an empty list gives 0 and
        // 0.
        var result = new TotalAndAffectedCounts { TotalCount = (uint)request.Ids.Count };

        foreach (var shopOrderId in request.Ids)
        {
            try
            {
                await _mediator.Send(
                    new Delete.Command(
                        shopOrderId,
                        request.PublisherId),
                    default);
                // Reached only when the single-order delete did not throw.
                result.AffectedCount++;
            }
            catch (Exception ex)
            {
                // One failure does not stop the loop, and the failed id adds to the total only.
                _logger.LogError(
                    "Can't delete shop order {ShopOrderId}. {Error}",
                    shopOrderId,
                    ex);
            }
        }

        return result;
    }
}
