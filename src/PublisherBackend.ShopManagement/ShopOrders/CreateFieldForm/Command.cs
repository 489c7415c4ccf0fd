/*
 * Request to attach a field-form JSON object to one customer's shop order, answered with that
 * order's ShopOrderInfo.
 */
using MediatR;
using Newtonsoft.Json.Linq;

namespace PublisherBackend.ShopManagement.ShopOrders.CreateFieldForm;

public sealed record Command(
    Guid ShopOrderId,
    Guid PublisherId,
    string CustomerId,
    JObject FieldForm) : IRequest<ShopOrderInfo>;
