/*
 * Updates shop orders one at a time by sending a single-order update command per id through
 * MediatR, with the same check and commitment statuses for each. It logs and skips any order whose
 * update throws. It returns the requested count and the success count.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using PublisherBackend.ShopManagement.ShopOrders.Management.Update;
using Core.Contracts;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.BulkUpdate;

public class CommandHandler : IRequestHandler<Command, TotalAndAffectedCounts>
{
    private readonly ILogger<CommandHandler> _logger;
    private readonly IMediator _mediator;

    public CommandHandler(ILogger<CommandHandler> logger, IMediator mediator)
    {
        _logger = logger;
        _mediator = mediator;
    }

    public async Task<TotalAndAffectedCounts> Handle(Command request, CancellationToken cancellationToken)
    {
        // For example, ids [a, b, a] give a TotalCount of 3 even though a repeats.
        var result = new TotalAndAffectedCounts { TotalCount = (uint)request.Ids.Count };

        foreach (var shopOrderId in request.Ids)
        {
            try
            {
                await _mediator.Send(
                    new Update.Command(
                        shopOrderId,
                        request.PublisherId,
                        request.CheckStatus,
                        request.CommitmentStatus),
                    default);
                // Counted only when the single-order update returned without throwing.
                result.AffectedCount++;
            }
            catch (Exception ex)
            {
                // A failed order does not stop the loop, and the exception is logged with the
                // order id.
                _logger.LogError(
                    "Can't update shop order {ShopOrderId}. {Error}",
                    shopOrderId,
                    ex);
            }
        }

        return result;
    }
}
