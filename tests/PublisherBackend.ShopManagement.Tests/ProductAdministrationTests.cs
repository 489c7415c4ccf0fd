using Core.Contracts;
using Core.Exceptions;
using Newtonsoft.Json.Linq;
using PublisherBackend.PromoCode.Contracts;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Models.Shop;
using Xunit;
using Management = PublisherBackend.ShopManagement.ShopProduct.Management;
using static PublisherBackend.ShopManagement.Tests.ShopFixture;

namespace PublisherBackend.ShopManagement.Tests;

[Collection(nameof(ShopFixture))]
public class ProductAdministrationTests(ShopFixture shop)
{
    private readonly Guid _publisherId = Guid.NewGuid();

    [Fact]
    public async Task Create_saves_the_product_and_Get_returns_it()
    {
        var images = new Dictionary<string, ShopProductImage> { ["square"] = new() { Type = ShopProductImageType.Square, Resolutions = ["100x100"] } };
        var first = await shop.Send(Product(_publisherId, "first") with { Images = images, Properties = JObject.Parse("{\"info\":{\"size\":\"M\"}}") });
        var created = await shop.Send(Product(_publisherId, "second") with { StockLimit = 5, StartedAt = DateTime.UtcNow.AddDays(-1) });

        var product = await shop.Send(new Management.Get.Query(created.Id, _publisherId));

        Assert.Equal(("second", "Name", 100L, "RUB", 5, ProductType.Ordinary), (product.Code, product.Name, product.Price, product.Currency, product.StockLimit!.Value, product.ProductType));
        Assert.Null(product.Properties);
        Assert.True(product.SortOrder > first.SortOrder);
        Assert.Equal("M", first.Properties["info"]!["size"]!.ToString());
        Assert.Equal(["100x100"], first.Images["square"].Resolutions);
    }

    [Fact]
    public async Task Create_applies_the_rules_of_each_product_type()
    {
        var groupId = shop.Get<InMemoryPromoCodes>().AddGroup(_publisherId, "Summer codes", 7);
        await shop.Db(db => { db.Campaigns.Add(new Campaign { Id = Guid.NewGuid(), PublisherId = _publisherId, Code = $"c{_publisherId:N}", Name = "Spring" }); return db.SaveChangesAsync(); });

        var promo = await shop.Send(Product(_publisherId, "promo") with
        {
            ProductType = ProductType.PromoCode,
            Properties = JObject.FromObject(new { promoGroup = new { id = groupId, name = "" } })
        });
        var exchange = await shop.Send(Product(_publisherId, "exchange") with
        {
            ProductType = ProductType.Exchange, StockLimit = 3, Properties = JObject.FromObject(new { amount = 10, currency = "USD" })
        });
        var permission = await shop.Send(Product(_publisherId, "permission") with
        {
            ProductType = ProductType.Permission,
            Properties = JObject.FromObject(new { unlockCampaigns = new[] { new { code = $"c{_publisherId:N}", mechanics = "m" } } })
        });

        Assert.Equal((1, 7), (promo.OrdersPerCustomerLimit!.Value, promo.StockLimit!.Value));
        Assert.Equal("Summer codes", promo.Properties["promoGroup"]!["name"]!.ToString());
        Assert.Null(exchange.StockLimit);
        Assert.Equal(10, exchange.Properties["amount"]!.Value<long>());
        Assert.Equal("Spring", permission.Properties["unlockCampaigns"]![0]!["name"]!.ToString());

        var removedGroupId = Guid.NewGuid();
        await shop.Db(db => { db.ShopProducts.Single(x => x.Id == promo.Id).Properties = $"{{\"promoGroupId\":\"{removedGroupId}\"}}"; return db.SaveChangesAsync(); });
        var withoutGroup = await shop.Send(new Management.Get.Query(promo.Id, _publisherId));
        Assert.Equal((0, removedGroupId.ToString()), (withoutGroup.StockLimit!.Value, withoutGroup.Properties["promoGroup"]!["id"]!.ToString()));
    }

    [Fact]
    public async Task Create_restores_a_deleted_product_with_the_same_code()
    {
        var deleted = await shop.Send(Product(_publisherId, "again"));
        await shop.Send(new Management.Delete.Command(deleted.Id, _publisherId));

        var restored = await shop.Send(Product(_publisherId, "again") with { Name = "Restored" });

        Assert.Equal(deleted.Id, restored.Id);
        Assert.Equal("Restored", (await shop.Send(new Management.Get.Query(deleted.Id, _publisherId))).Name);
    }

    [Fact]
    public async Task Create_rejects_invalid_products()
    {
        await shop.Send(Product(_publisherId, "taken"));
        var groupId = shop.Get<InMemoryPromoCodes>().AddGroup(_publisherId, "codes", 1);
        var now = DateTime.UtcNow;

        Assert.Contains("duplicate", await Errors(() => shop.Send(Product(_publisherId, "taken"))));
        Assert.Contains("invalid", await Errors(() => shop.Send(Product(_publisherId, "bad code!"))));
        Assert.Contains("dateRangeInvalid", await Errors(() => shop.Send(Product(_publisherId, "dates") with { StartedAt = now, FinishedAt = now.AddDays(-1) })));
        Assert.Contains("invalid", await Errors(() => shop.Send(Product(_publisherId, "limited") with
        {
            ProductType = ProductType.PromoCode, StockLimit = 5, Properties = JObject.FromObject(new { promoGroup = new { id = groupId, name = "" } })
        })));
        Assert.Contains("notFound", await Errors(() => shop.Send(Product(_publisherId, "locked") with
        {
            ProductType = ProductType.Permission, Properties = JObject.FromObject(new { unlockCampaigns = new[] { new { code = "nowhere", mechanics = "m" } } })
        })));
        Assert.Contains("notFound", await Errors(() => shop.Send(Product(_publisherId, "nogroup") with
        {
            ProductType = ProductType.PromoCode, Properties = JObject.FromObject(new { promoGroup = new { id = Guid.NewGuid(), name = "" } })
        })));
    }

    [Fact]
    public async Task Update_changes_the_product_of_its_publisher_only()
    {
        var created = await shop.Send(Product(_publisherId, "update"));
        var update = new Management.Update.Command(created.Id, _publisherId, "Renamed", 250, "USD", null, null, "New description", "New hint",
            null, false, true, 9, 2, new() { ["wide"] = new() { Type = ShopProductImageType.Wide, Resolutions = ["1x2"] } }, null,
            true, ProductType.Gift, false, FieldFormFillingType.Everywhere, JObject.Parse("{\"info\":{\"a\":1}}"));

        var updated = await shop.Send(update);

        Assert.Equal(("Renamed", 250L, "USD", false, true, 9, 2), (updated.Name, updated.Price, updated.Currency, updated.IsActive, updated.IsDeliverable, updated.StockLimit!.Value, updated.OrdersPerCustomerLimit!.Value));
        Assert.Equal((ProductType.Gift, FieldFormFillingType.Everywhere, "1x2"), (updated.ProductType, updated.FieldFormFillingType, updated.Images["wide"].Resolutions[0]));
        Assert.Equal(1, updated.Properties["info"]!["a"]!.Value<int>());
        await Assert.ThrowsAsync<NotFoundException>(() => shop.Send(update with { PublisherId = Guid.NewGuid() }));
        var exchange = await shop.Send(Product(_publisherId, "exchange") with { ProductType = ProductType.Exchange, Properties = JObject.FromObject(new { amount = 10, currency = "USD" }) });
        Assert.Contains("invalid", await Errors(() => shop.Send(update with { Id = exchange.Id, ProductType = ProductType.Exchange, Properties = null })));
    }

    [Fact]
    public async Task Delete_hides_the_product()
    {
        var created = await shop.Send(Product(_publisherId, "gone"));

        await shop.Send(new Management.Delete.Command(created.Id, _publisherId));

        await Assert.ThrowsAsync<NotFoundException>(() => shop.Send(new Management.Get.Query(created.Id, _publisherId)));
        Assert.Equal(0u, (await shop.Send(new Management.GetPage.Query { PublisherId = _publisherId })).TotalCount);
    }

    [Fact]
    public async Task ChangeIsActive_flips_the_flag()
    {
        var created = await shop.Send(Product(_publisherId, "active"));

        var changed = await shop.Send(new Management.ChangeIsActive.Command(_publisherId, created.Id, false));

        Assert.False(changed.IsActive);
        Assert.False((await shop.Send(new Management.Get.Query(created.Id, _publisherId))).IsActive);
    }

    [Fact]
    public async Task Reorder_moves_the_products_before_or_after_another()
    {
        var ids = new List<Guid>();
        foreach (var code in new[] { "a", "b", "c", "d" })
            ids.Add((await shop.Send(Product(_publisherId, code))).Id);

        await shop.Send(new Management.Reorder.Command(_publisherId, [ids[3]], ids[0], null));
        Assert.Equal(["d", "a", "b", "c"], await Codes());
        await shop.Send(new Management.Reorder.Command(_publisherId, [ids[3], ids[0]], null, ids[2]));
        Assert.Equal(["b", "c", "d", "a"], await Codes());

        Assert.Contains("invalid", await Errors(() => shop.Send(new Management.Reorder.Command(_publisherId, [ids[0]], ids[1], ids[2]))));
        Assert.Contains("invalid", await Errors(() => shop.Send(new Management.Reorder.Command(_publisherId, [ids[0]], null, null))));
    }

    [Fact]
    public async Task Management_GetPage_filters_sorts_and_pages()
    {
        var now = DateTime.UtcNow;
        await shop.Send(Product(_publisherId, "apple") with { Name = "Green Apple", StartedAt = now.AddDays(-3) });
        await shop.Send(Product(_publisherId, "pear") with { Name = "Pear", IsActive = false, IsDeliverable = true, StartedAt = now.AddDays(-1) });
        await shop.Send(Product(_publisherId, "apricot") with { Name = "Apricot", FinishedAt = now.AddDays(2) });
        var groupId = shop.Get<InMemoryPromoCodes>().AddGroup(_publisherId, "codes", 4);
        await shop.Send(Product(_publisherId, "code") with { ProductType = ProductType.PromoCode, Properties = JObject.FromObject(new { promoGroup = new { id = groupId, name = "" } }) });

        Task<PageableReadOnlyCollection<Management.GetPage.ResultElement>> Page(Management.GetPage.Query query)
        {
            query.PublisherId = _publisherId;
            return shop.Send(query);
        }

        Assert.Equal(["apple", "apricot"], (await Page(new() { Code = "AP", SortBy = Management.GetPage.SortType.Code })).Items.Select(x => x.Code));
        Assert.Equal(["apple"], (await Page(new() { Name = "green" })).Items.Select(x => x.Code));
        Assert.Equal(["pear"], (await Page(new() { StartedAtFrom = now.AddDays(-2), StartedAtTo = now })).Items.Select(x => x.Code));
        Assert.Equal(["apricot"], (await Page(new() { FinishedAtFrom = now, FinishedAtTo = now.AddDays(3) })).Items.Select(x => x.Code));
        Assert.Equal(["pear"], (await Page(new() { IsActive = false })).Items.Select(x => x.Code));
        Assert.Equal(["pear"], (await Page(new() { IsDeliverable = true })).Items.Select(x => x.Code));
        Assert.Equal(4, (await Page(new() { Code = "code" })).Items.Single().StockLimit);

        var page = await Page(new() { SortBy = Management.GetPage.SortType.Name, SortDirection = SortDirectionType.Desc, Page = 1, PageSize = 10 });
        Assert.Equal((4u, 0), (page.TotalCount, page.Items.Count));
        Assert.Equal(["pear", "code", "apple", "apricot"], (await Page(new() { SortBy = Management.GetPage.SortType.Name, SortDirection = SortDirectionType.Desc })).Items.Select(x => x.Code));
    }

    private async Task<string[]> Codes() =>
        (await shop.Send(new Management.GetPage.Query { PublisherId = _publisherId })).Items.Select(x => x.Code).ToArray();
}
