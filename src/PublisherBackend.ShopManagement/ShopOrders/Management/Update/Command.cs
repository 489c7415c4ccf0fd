/*
 * Updates either the check status or the commitment status of one shop order for a publisher, and
 * returns the order together with fraud reports. The handler validates the request and forwards it
 * through MediatR to the matching single-status command. It then queries fraud reports for the
 * order's customer and builds the returned ShopOrder from the stored order and those results. Each
 * request must set exactly one of the two statuses.
 */
using FluentValidation;
using MediatR;
using PublisherBackend.FraudReportManagement.Contracts.Get;
using PublisherBackend.ShopManagement.ShopOrders.Management.Update.UpdateCheckStatus;
using PublisherBackend.ShopManagement.ShopOrders.Management.Update.UpdateCommitmentStatus;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Management.Update;

public sealed record Command(Guid ShopOrderId, Guid PublisherId, ShopOrderCheckStatus? CheckStatus, ShopOrderCommitmentStatus? CommitmentStatus)
    : IRequest<ShopOrder>;

public class CommandHandler : IRequestHandler<Command, ShopOrder>
{
    private readonly IMediator _mediator;


    public CommandHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    public async Task<ShopOrder> Handle(Command request, CancellationToken cancellationToken)
    {
        // Validation runs before any dispatch, so an invalid or ambiguous request changes nothing.
        new Validator().ValidateAndThrow(request);

        PublisherBackend.Storage.Models.Shop.ShopOrder dbShopOrder;

        // CheckStatus is tested first, but the validator has already ensured that only one of the
        // two statuses is non-null.
        if (request.CheckStatus != null)
        {
            dbShopOrder = await _mediator.Send(new UpdateCheckStatus.Command(request.ShopOrderId, request.PublisherId, request.CheckStatus.Value));
        }
        else if (request.CommitmentStatus != null)
        {
            dbShopOrder = await _mediator.Send(new UpdateCommitmentStatus.Command(request.ShopOrderId, request.PublisherId, request.CommitmentStatus.Value));
        }
        else
        {
            throw new NotSupportedException();
        }

        // The fraud query is keyed by entity type. Here it asks only for Customer reports, for the
        // single customer id of the updated order.
        var results = await _mediator.Send(new Query(request.PublisherId,
                new Dictionary<Core.Antifraud.FraudReportEntityType, List<string>>
                    { { Core.Antifraud.FraudReportEntityType.Customer, new List<string> { dbShopOrder.CustomerId } } }),
            cancellationToken);

        return new ShopOrder(dbShopOrder, results);
    }
}

public class Validator : AbstractValidator<Command>
{
    public Validator()
    {
        // The When clause skips this rule for a null status, so an absent field is only checked by
        // the exclusivity rule below.
        RuleFor(x => x.CheckStatus).Must(x => Enum.IsDefined(typeof(ShopOrderCheckStatus), x) && x != ShopOrderCheckStatus.Undefined).WithMessage("invalid").When(x => x.CheckStatus != null);
        RuleFor(x => x.CommitmentStatus).Must(x => Enum.IsDefined(typeof(ShopOrderCommitmentStatus), x) && x != ShopOrderCommitmentStatus.Undefined).WithMessage("invalid").When(x => x.CommitmentStatus != null);
        // Because && binds tighter than ||, this acts as an exclusive or. CheckStatus set with
        // CommitmentStatus null passes, while both set or both null fails with notSupported.
        RuleFor(x => x).Must(x => x.CheckStatus != null && x.CommitmentStatus == null || x.CheckStatus == null && x.CommitmentStatus != null).WithMessage("notSupported");
    }
}
