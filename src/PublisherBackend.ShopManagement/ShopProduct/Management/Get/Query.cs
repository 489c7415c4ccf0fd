/*
 * MediatR request for a single shop product, identified by product id together with publisher id.
 */
using System;
using MediatR;
using PublisherBackend.Storage.Models.Shop;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.Get
{
    public sealed record Query(Guid Id, Guid PublisherId) : IRequest<PublisherBackend.ShopManagement.ShopProduct.ShopProduct>;
}
