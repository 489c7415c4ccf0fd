/*
 * MediatR request that asks for a shop order of one product for a customer and returns a
 * ShopOrderInfo; three creation options default to null, false and false until SetCreationOptions
 * sets them.
 */
using MediatR;
using Newtonsoft.Json.Linq;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopOrders.Create;

public sealed record Command(Guid PublisherId, string CustomerId, Guid ProductId, JObject FieldForm)
    : IRequest<ShopOrderInfo>
{
    public ShopOrderCheckStatus? CheckStatus { get; private set; }
    public bool IsAutoCreatableCustomerAccrual { get; private set; }

    public bool RequestedFromAdmin { get; private set; }

    /// <summary>
    /// Only this method can change the three options, because their setters are private.
    /// </summary>
    public void SetCreationOptions(ShopOrderCheckStatus? checkStatus, bool isAutoCreatableCustomerAccrual, bool requestedFromAdmin)
    {
        CheckStatus = checkStatus;
        IsAutoCreatableCustomerAccrual = isAutoCreatableCustomerAccrual;
        RequestedFromAdmin = requestedFromAdmin;
    }
};
