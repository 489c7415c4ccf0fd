/*
 * Shapes of type-specific product properties. Only PromoCodeProductProperties derives from
 * ProductTypeProperties and so inherits the optional Info JObject. The permission and exchange
 * classes stand alone, without Info.
 */
using Newtonsoft.Json.Linq;

namespace PublisherBackend.Storage.Models.Shop;

public class ProductTypeProperties
{
    public JObject? Info { get; set; }
}

public class PromoCodeProductProperties : ProductTypeProperties
{
    public Guid PromoGroupId { get; set; }

    public PromoCodeProductProperties(Guid promoGroupId, JObject info)
    {
        PromoGroupId = promoGroupId;
        Info = info;
    }
}

public class PermissionProductProperties
{
    /// <summary>
    /// This is get-only and set once by the constructor, but the list itself stays mutable.
    /// </summary>
    public List<Campaign> UnlockCampaigns { get; }

    public PermissionProductProperties(List<Campaign> unlockCampaigns)
    {
        UnlockCampaigns = unlockCampaigns;
    }

    /// <summary>
    /// One campaign to unlock, given by its code and mechanics strings.
    /// </summary>
    public sealed record Campaign(string Code, string Mechanics);
}

public class ExchangeProductProperties
{
    public long Amount { get; set; }
    public string Currency { get; set; } = null!;
}
