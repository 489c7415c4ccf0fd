// Stand-in for the back end's shared model: communication types and the rule results of responses.
namespace PublisherBackend.Model.Enums
{
    public enum CustomerCommunicationType
    {
        Email
    }
}

namespace PublisherBackend.Model.Response
{
    public class Rule(bool isSatisfied)
    {
        public bool IsSatisfied { get; } = isSatisfied;
    }

    public class MinimumCashbackAmount(long minAmount, string currency, long customerCashbackAmount, bool isSatisfied)
        : Rule(isSatisfied)
    {
        public long MinAmount { get; } = minAmount;
        public string Currency { get; } = currency;
        public long CustomerCashbackAmount { get; } = customerCashbackAmount;
    }

    public class MinimumCampaignsReceiptsAmount(long minAmount, long customerCampaignsReceiptsAmount, bool isSatisfied)
        : Rule(isSatisfied)
    {
        public long MinAmount { get; } = minAmount;
        public long CustomerCampaignsReceiptsAmount { get; } = customerCampaignsReceiptsAmount;
    }
}
