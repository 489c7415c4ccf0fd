/*
 * Holds the outcome of the shop's global rule checks for one customer and turns the first unmet
 * rule into a FluentValidation exception. The blocked-customer rule is always set, while the two
 * minimum-amount rules may stay null; the config class carries the per-publisher thresholds that
 * decide whether they are built.
 */
using FluentValidation;
using FluentValidation.Results;
using PublisherBackend.Model.Response;

namespace PublisherBackend.ShopManagement.GetShopGlobalRules;

public class ResultElement
{
    public Rule CustomerNotBlocked { get; set; }
    public MinimumCashbackAmount? MinimumCashbackAmount { get; set; }
    public MinimumCampaignsReceiptsAmount? MinimumCampaignsReceiptsAmount { get; set; }

    public ResultElement(bool customerNotBlocked)
    {
        CustomerNotBlocked = new Rule(customerNotBlocked);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure throws, so a blocked customer gets only
    /// customerBlocked; minimum rules left null are skipped.
    /// </summary>
    public void ValidateAndThrow()
    {
        if (!CustomerNotBlocked.IsSatisfied)
            ThrowValidationFailure("customerBlocked");

        if (MinimumCashbackAmount is { IsSatisfied: false })
            ThrowValidationFailure("notEnoughCashback");

        if (MinimumCampaignsReceiptsAmount is { IsSatisfied: false })
            ThrowValidationFailure("insufficientCampaignsReceiptsAmount");
    }

    internal static void ThrowValidationFailure(string error) =>
        throw new ValidationException(new List<ValidationFailure>
        {
            new("@", error)
        });
}

public class ShopManagementConfig
{
    public const string ConfigPath = "shopManagement";

    public string MinimumCashbackCurrency { get; set; }
    public int MinimumCashbackAmount { get; set; }
    public int MinimumCampaignsReceiptsAmount { get; set; }
}
