/*
 * Works out which global shop rules a customer meets for a publisher. Fraud reports set the
 * blocked flag, and unless the customer has a green report, each enabled minimum (accumulated
 * cashback, campaign receipts amount) is fetched through MediatR and compared with the
 * per-publisher threshold read from the config hub.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.FraudReportManagement.Contracts;
using PublisherBackend.Model.Response;
using PublisherBackend.ReceiptManagement.Contracts;
using PublisherBackend.Storage;
using ResultElement = PublisherBackend.ShopManagement.GetShopGlobalRules.ResultElement;

namespace PublisherBackend.ShopManagement.GetShopGlobalRules;

public sealed record Query(Guid PublisherId, string CustomerId) : IRequest<ResultElement>;

public class QueryHandler : IRequestHandler<Query, ResultElement>
{
    private readonly IMediator _mediator;
    private readonly IConfigHubClient _configHub;

    public QueryHandler(IMediator mediator, IConfigHubClient configHub)
    {
        _mediator = mediator;
        _configHub = configHub;
    }

    public async Task<ResultElement> Handle(Query request, CancellationToken cancellationToken)
    {
        var customerFraudReports = await _mediator.Send(new GetCustomerFraudReports.Query(request.PublisherId, request.CustomerId), cancellationToken);
        var settings = await _configHub.GetValue<ShopManagementConfig>(ShopManagementConfig.ConfigPath, request.PublisherId, false);

        var resultElement = new ResultElement(
            customerNotBlocked: !customerFraudReports.HasRed
        );

        // A green report bypasses the minimum rules: they stay null, so only the red-report
        // blocked flag can still fail.
        if (customerFraudReports.HasGreen)
        {
            return resultElement;
        }

        // A threshold of zero or below disables this rule and skips the cashback lookup; the
        // customer's amount is read in the configured currency.
        if (settings.MinimumCashbackAmount > 0)
        {
            var customerCashback =
                await _mediator.Send(
                    new GetAccumulatedCustomerCashback.Query(request.PublisherId, request.CustomerId,
                        settings.MinimumCashbackCurrency), cancellationToken);
            // The rule is met when the customer reached at least the minimum: with a minimum of
            // 100, 100 accumulated passes and 99 fails.
            resultElement.MinimumCashbackAmount = new MinimumCashbackAmount(
                minAmount: settings.MinimumCashbackAmount,
                currency: settings.MinimumCashbackCurrency,
                customerCashbackAmount: customerCashback,
                isSatisfied: settings.MinimumCashbackAmount <= customerCashback
            );
        }

        // Same pattern for campaign receipts: a non-positive threshold leaves the rule null,
        // otherwise it is met when the minimum is at most the customer's amount.
        if (settings.MinimumCampaignsReceiptsAmount > 0)
        {
            var campaignsReceiptsAmountForCustomer =
                await _mediator.Send(
                    new GetCustomerCampaignsReceiptsAmount.Query(request.PublisherId, request.CustomerId),
                    cancellationToken);

            resultElement.MinimumCampaignsReceiptsAmount = new MinimumCampaignsReceiptsAmount(
                minAmount: settings.MinimumCampaignsReceiptsAmount,
                customerCampaignsReceiptsAmount: campaignsReceiptsAmountForCustomer,
                isSatisfied: settings.MinimumCampaignsReceiptsAmount <= campaignsReceiptsAmountForCustomer
            );
        }

        return resultElement;
    }
}
