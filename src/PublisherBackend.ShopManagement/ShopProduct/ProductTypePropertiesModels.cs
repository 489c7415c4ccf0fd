/*
 * Defines property shapes for two product kinds: a promo code keeps its promo group and inherits a
 * free-form JSON Info object, while a permission product keeps a list of campaigns, each described
 * by code, name and mechanics.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace PublisherBackend.ShopManagement.ShopProduct.ProductTypePropertiesModels;

public sealed record PromoGroupInfo(Guid Id, string Name);

public class InfoProperties
{
    public JObject Info { get; set; }
}


public sealed class  PromoCodeTypeProperties : InfoProperties
{       
    public PromoGroupInfo PromoGroup { get; set; }

    public PromoCodeTypeProperties(PromoGroupInfo promoGroup, JObject info)
    {
        this.PromoGroup = promoGroup;
        this.Info = info;
    }
}

public sealed record CampaignInfo(string Code, string Name, string Mechanics);

public sealed class PermissionTypeProperties
{
    /// <summary>
    /// Список кампаний, которые будут разблокировать в случае успешного редемпта товара с типом Permission.
    /// </summary>
    public List<CampaignInfo> UnlockCampaigns { get; }

    /// <summary>
    /// The caller's list reference is stored as is, so later changes to it show here, and a null
    /// argument stays null.
    /// </summary>
    public PermissionTypeProperties(List<CampaignInfo> unlockCampaigns)
    {
        UnlockCampaigns = unlockCampaigns;
    }
}
