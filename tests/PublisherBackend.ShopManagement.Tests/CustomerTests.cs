using Core.Antifraud;
using Core.Exceptions;
using Newtonsoft.Json.Linq;
using PublisherBackend.FraudReportManagement.Contracts;
using PublisherBackend.PromoCode.Contracts;
using PublisherBackend.ReceiptManagement.Contracts;
using PublisherBackend.ShopManagement.ShopOrders;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Models.Shop;
using Xunit;
using Approved = PublisherBackend.ShopOrderExecutor.Contracts.ShopOrderApproved.Event;
using Catalogue = PublisherBackend.ShopManagement.ShopProduct.GetPage.Query;
using static PublisherBackend.ShopManagement.Tests.ShopFixture;

namespace PublisherBackend.ShopManagement.Tests;

[Collection(nameof(ShopFixture))]
public class CustomerTests(ShopFixture shop)
{
    /// <summary>
    /// xUnit builds a new class instance per test, so every test gets its own publisher id. Counts
    /// and lists below then see only that test's products and orders, even though the fixture is
    /// shared.
    /// </summary>
    private readonly Guid _publisherId = Guid.NewGuid();
    private const string Customer = "customer-1";

    /// <summary>
    /// Of the eight products only four are listed. Inactive, not yet started, already finished and
    /// admin-only products are left out. The rest keep their creation order.
    /// </summary>
    [Fact]
    public async Task Catalogue_lists_the_products_on_sale_with_their_availability()
    {
        var now = DateTime.UtcNow;
        var available = await shop.Send(Product(_publisherId, "available"));
        var outOfStock = await shop.Send(Product(_publisherId, "empty") with { StockLimit = 0 });
        var limited = await shop.Send(Product(_publisherId, "limited") with { OrdersPerCustomerLimit = 1, Price = 10 });
        var expensive = await shop.Send(Product(_publisherId, "expensive") with { Price = 10_000 });
        await shop.Send(Product(_publisherId, "inactive") with { IsActive = false });
        await shop.Send(Product(_publisherId, "later") with { StartedAt = now.AddDays(1) });
        await shop.Send(Product(_publisherId, "over") with { FinishedAt = now.AddDays(-1) });
        await shop.Send(Product(_publisherId, "admin") with { OrderAvailableOnlyByAdmin = true });
        // The balance is 500, and ordering "limited" at price 10 leaves 490. That is below the
        // price of "expensive" (10 000), which gives InsufficientFunds, while "limited" shows
        // CustomerPurchaseLimit after its single allowed order.
        await shop.Credit(_publisherId, Customer, 500);
        await shop.Order(_publisherId, Customer, limited.Id);

        var page = await shop.Send(new Catalogue { PublisherId = _publisherId, CustomerId = Customer });

        Assert.Equal(4u, page.TotalCount);
        Assert.Equal([available.Id, outOfStock.Id, limited.Id, expensive.Id], page.Items.Select(x => x.Id));
        Assert.Equal([ProductAvailabilityStatus.AvailableToOrder, ProductAvailabilityStatus.NotInStock, ProductAvailabilityStatus.CustomerPurchaseLimit, ProductAvailabilityStatus.InsufficientFunds],
            page.Items.Select(x => x.ProductAvailabilityStatus!.Value));
        Assert.Empty((await shop.Send(new Catalogue { PublisherId = _publisherId, Page = 1, PageSize = 1 })).Items);
        // With no CustomerId the customer-dependent checks are skipped, so "expensive" is
        // AvailableToOrder here.
        Assert.Equal(ProductAvailabilityStatus.AvailableToOrder, (await shop.Send(new Catalogue { PublisherId = _publisherId })).Items.Last().ProductAvailabilityStatus);
    }

    /// <summary>
    /// Only orders that are neither disapproved nor approved-then-uncommitted use up
    /// OrdersPerCustomerLimit. The third order is the one that reaches the limit of 1.
    /// </summary>
    [Fact]
    public async Task Catalogue_does_not_count_disapproved_or_uncommitted_orders_against_the_limit()
    {
        var limited = await shop.Send(Product(_publisherId, "limited") with { OrdersPerCustomerLimit = 1 });
        await shop.Credit(_publisherId, Customer, 500);
        var order = await shop.Order(_publisherId, Customer, limited.Id);

        await shop.Send(new ShopOrders.Management.Update.Command(order.Id, _publisherId, ShopOrderCheckStatus.Disapproved, null));

        Assert.Equal(ProductAvailabilityStatus.AvailableToOrder, (await shop.Send(new Catalogue { PublisherId = _publisherId, CustomerId = Customer })).Items.Single().ProductAvailabilityStatus);
        var uncommitted = await shop.Order(_publisherId, Customer, limited.Id);
        await shop.Send(new ShopOrders.Management.Update.Command(uncommitted.Id, _publisherId, ShopOrderCheckStatus.Approved, null));
        // The order is approved first; the Uncommitted commitment status is set on the approved
        // order.
        await shop.Send(new ShopOrders.Management.Update.Command(uncommitted.Id, _publisherId, null, ShopOrderCommitmentStatus.Uncommitted));
        Assert.Equal(ProductAvailabilityStatus.AvailableToOrder, (await shop.Send(new Catalogue { PublisherId = _publisherId, CustomerId = Customer })).Items.Single().ProductAvailabilityStatus);
        await shop.Order(_publisherId, Customer, limited.Id);
        Assert.Equal(ProductAvailabilityStatus.CustomerPurchaseLimit, (await shop.Send(new Catalogue { PublisherId = _publisherId, CustomerId = Customer })).Items.Single().ProductAvailabilityStatus);
        // Past the limit, Order fails with the "maximumCustomerOrdersReached" key rather than
        // returning an order.
        Assert.Contains("maximumCustomerOrdersReached", await Errors(() => shop.Order(_publisherId, Customer, limited.Id)));
    }

    [Fact]
    public async Task GetShopGlobalRules_checks_fraud_reports_cashback_and_campaign_receipts()
    {
        // ConfigHub settings are read per publisher under the
        // "ConfigHub:{publisherId}:shopManagement" keys.
        shop.Configuration[$"ConfigHub:{_publisherId}:shopManagement:MinimumCashbackAmount"] = "100";
        shop.Configuration[$"ConfigHub:{_publisherId}:shopManagement:MinimumCashbackCurrency"] = "RUB";
        shop.Configuration[$"ConfigHub:{_publisherId}:shopManagement:MinimumCampaignsReceiptsAmount"] = "500";
        var receipts = shop.Get<InMemoryReceipts>();
        // Cashback is summed only in RUB: the USD receipt's 90 is left out, so 60 < 100 fails the
        // rule. Campaign receipts count only receipts with a campaign code: 600 >= 500 passes.
        receipts.Add(new Receipt(_publisherId, Customer, "RUB", 600, 60, "campaign"));
        receipts.Add(new Receipt(_publisherId, Customer, "USD", 10, 90, null));
        var fraudReports = shop.Get<InMemoryFraudReports>();
        fraudReports.Add(_publisherId, FraudReportEntityType.Customer, "red", FraudReportColor.Red);
        fraudReports.Add(_publisherId, FraudReportEntityType.Customer, "green", FraudReportColor.Green);

        var rules = await shop.Send(new GetShopGlobalRules.Query(_publisherId, Customer));

        Assert.True(rules.CustomerNotBlocked.IsSatisfied);
        Assert.Equal((60L, false), (rules.MinimumCashbackAmount!.CustomerCashbackAmount, rules.MinimumCashbackAmount.IsSatisfied));
        Assert.Equal((600L, true), (rules.MinimumCampaignsReceiptsAmount!.CustomerCampaignsReceiptsAmount, rules.MinimumCampaignsReceiptsAmount.IsSatisfied));
        // A Red fraud report on the customer blocks it.
        Assert.False((await shop.Send(new GetShopGlobalRules.Query(_publisherId, "red"))).CustomerNotBlocked.IsSatisfied);
        // A customer with a Green report is not blocked, and both minimum rules come back null
        // instead of being evaluated.
        var trusted = await shop.Send(new GetShopGlobalRules.Query(_publisherId, "green"));
        Assert.Equal((true, null, null), (trusted.CustomerNotBlocked.IsSatisfied, trusted.MinimumCashbackAmount, trusted.MinimumCampaignsReceiptsAmount));

        var product = await shop.Send(Product(_publisherId, "product"));
        await shop.Credit(_publisherId, Customer, 500);
        // The balance covers the price, but the unmet cashback rule still rejects the order.
        Assert.Contains("notEnoughCashback", await Errors(() => shop.Order(_publisherId, Customer, product.Id)));
        await shop.Credit(_publisherId, "red", 500);
        Assert.Contains("customerBlocked", await Errors(() => shop.Order(_publisherId, "red", product.Id)));
    }

    [Fact]
    public async Task Create_order_takes_the_price_and_one_from_stock()
    {
        // The price is 300 and the stock is 2. After one order the balance is 1000 - 300 = 700 and
        // StockLimit is 1.
        var product = await shop.Send(Product(_publisherId, "product") with { Price = 300, StockLimit = 2 });
        await shop.Credit(_publisherId, Customer, 1000);

        var order = await shop.Order(_publisherId, Customer, product.Id);

        Assert.Equal((300L, "RUB", ShopOrderStatusType.FieldFormCompleted, product.Id), (order.Price, order.Currency, order.ShopOrderStatus, order.ShopProduct.Id));
        Assert.Equal(700, await shop.Balance(_publisherId, Customer));
        Assert.Equal(1, (await shop.Send(new ShopProduct.Management.Get.Query(product.Id, _publisherId))).StockLimit);
        // CustomerId is read from the stored row, because the returned order does not expose it.
        Assert.Equal(Customer, await shop.Db(db => Task.FromResult(db.ShopOrders.Single(x => x.Id == order.Id).CustomerId)));
    }

    [Fact]
    public async Task Create_order_of_an_auto_approved_product_publishes_it_to_the_executor()
    {
        // With AllowAutoApproveOrder the order is Approved at once, with no Update call.
        var product = await shop.Send(Product(_publisherId, "auto") with { AllowAutoApproveOrder = true });
        await shop.Credit(_publisherId, Customer, 100);

        var order = await shop.Order(_publisherId, Customer, product.Id);

        Assert.Equal(ShopOrderStatusType.Approved, order.ShopOrderStatus);
        // Contains, not Equal, so messages from other orders in the shared fixture do not fail
        // this check.
        Assert.Contains(new Approved(order.Id, Customer, "RUB", _publisherId), await shop.TakeMessages<Approved>());
    }

    [Fact]
    public async Task Create_order_rejects_what_cannot_be_bought()
    {
        var product = await shop.Send(Product(_publisherId, "product") with { OrdersPerCustomerLimit = 1 });
        var empty = await shop.Send(Product(_publisherId, "empty") with { StockLimit = 0 });
        // The "promo" and "removedGroup" products both start out pointing at this group.
        var groupId = shop.Get<InMemoryPromoCodes>().AddGroup(_publisherId, "none left", 0);
        var promo = await shop.Send(Product(_publisherId, "promo") with { ProductType = ProductType.PromoCode, Properties = JObject.FromObject(new { promoGroup = new { id = groupId, name = "" } }) });
        var removedGroup = await shop.Send(Product(_publisherId, "removed") with { ProductType = ProductType.PromoCode, Properties = JObject.FromObject(new { promoGroup = new { id = groupId, name = "" } }) });
        // The rows are edited directly in the database. "promo" gets stock 1, so its out-of-stock
        // error has to come from the promo group. "removedGroup" is pointed at a promo group id
        // that was never added.
        await shop.Db(db =>
        {
            db.ShopProducts.Single(x => x.Id == promo.Id).StockLimit = 1;
            db.ShopProducts.Single(x => x.Id == removedGroup.Id).Properties = $"{{\"promoGroupId\":\"{Guid.NewGuid()}\"}}";
            return db.SaveChangesAsync();
        });
        var inactive = await shop.Send(Product(_publisherId, "inactive") with { IsActive = false });
        var adminOnly = await shop.Send(Product(_publisherId, "admin") with { OrderAvailableOnlyByAdmin = true });
        var withForm = await shop.Send(Product(_publisherId, "form") with { FieldFormFillingType = FieldFormFillingType.BeforePayment });

        // This runs before any credit, so the customer's balance is still empty.
        Assert.Contains("insufficientFunds", await Errors(() => shop.Order(_publisherId, Customer, product.Id)));
        await shop.Credit(_publisherId, Customer, 1000);
        Assert.Contains("productIsOutOfStock", await Errors(() => shop.Order(_publisherId, Customer, empty.Id)));
        Assert.Contains("productIsOutOfStock", await Errors(() => shop.Order(_publisherId, Customer, promo.Id)));
        Assert.Contains("productIsOutOfStock", await Errors(() => shop.Order(_publisherId, Customer, removedGroup.Id)));
        // Inactive and admin-only products are reported as "notFound", not with an error of their
        // own.
        Assert.Contains("notFound", await Errors(() => shop.Order(_publisherId, Customer, inactive.Id)));
        Assert.Contains("notFound", await Errors(() => shop.Order(_publisherId, Customer, adminOnly.Id)));
        // A BeforePayment product ordered without a form is "invalid", and so is an unknown
        // product id.
        Assert.Contains("invalid", await Errors(() => shop.Order(_publisherId, Customer, withForm.Id)));
        Assert.Contains("invalid", await Errors(() => shop.Order(_publisherId, Customer, Guid.NewGuid())));
        await shop.Order(_publisherId, Customer, withForm.Id, new { address = "Moscow" });
        await shop.Order(_publisherId, Customer, product.Id);
        Assert.Contains("maximumCustomerOrdersReached", await Errors(() => shop.Order(_publisherId, Customer, product.Id)));
        // Only the two successful orders were charged, 200 together; no rejected attempt took
        // money.
        Assert.Equal(800, await shop.Balance(_publisherId, Customer));
    }

    [Fact]
    public async Task CreateFieldForm_stores_the_form_of_an_order()
    {
        var everywhere = await shop.Send(Product(_publisherId, "everywhere") with { FieldFormFillingType = FieldFormFillingType.Everywhere });
        var beforePayment = await shop.Send(Product(_publisherId, "before") with { FieldFormFillingType = FieldFormFillingType.BeforePayment });
        await shop.Credit(_publisherId, Customer, 1000);
        var order = await shop.Order(_publisherId, Customer, everywhere.Id);
        var paidWithForm = await shop.Order(_publisherId, Customer, beforePayment.Id, new { address = "Moscow" });
        // The form is stored under camelCase keys: "Address" is read back as "address".
        var form = JObject.FromObject(new { Address = "Kazan" });

        var filled = await shop.Send(new ShopOrders.CreateFieldForm.Command(order.Id, _publisherId, Customer, form));

        // An Everywhere order starts New and becomes FieldFormCompleted once its form is stored.
        Assert.Equal((ShopOrderStatusType.New, ShopOrderStatusType.FieldFormCompleted), (order.ShopOrderStatus, filled.ShopOrderStatus));
        Assert.Equal("Kazan", filled.FieldForm!["address"]!.ToString());
        Assert.Contains("alreadyExists", await Errors(() => shop.Send(new ShopOrders.CreateFieldForm.Command(order.Id, _publisherId, Customer, form))));
        // A BeforePayment order already got its form at purchase, so filling it later is
        // "notSupported".
        Assert.Contains("notSupported", await Errors(() => shop.Send(new ShopOrders.CreateFieldForm.Command(paidWithForm.Id, _publisherId, Customer, form))));
    }

    [Fact]
    public async Task Get_order_returns_the_customers_own_order()
    {
        var product = await shop.Send(Product(_publisherId, "product"));
        var afterPayment = await shop.Send(Product(_publisherId, "after") with { FieldFormFillingType = FieldFormFillingType.AfterPayment });
        await shop.Credit(_publisherId, Customer, 1000);
        var order = await shop.Order(_publisherId, Customer, product.Id);
        var withoutForm = await shop.Order(_publisherId, Customer, afterPayment.Id);

        var found = await shop.Send(new ShopOrders.Get.Query(order.Id, _publisherId, Customer));

        Assert.Equal((order.Id, ShopOrderStatusType.FieldFormCompleted, product.Id), (found.Id, found.ShopOrderStatus, found.ShopProduct.Id));
        // An AfterPayment order whose form was never filled cannot be read back; it fails with
        // "missing".
        Assert.Contains("missing", await Errors(() => shop.Send(new ShopOrders.Get.Query(withoutForm.Id, _publisherId, Customer))));
        // Another customer's order throws NotFoundException rather than returning an error list.
        await Assert.ThrowsAsync<NotFoundException>(() => shop.Send(new ShopOrders.Get.Query(order.Id, _publisherId, "someone-else")));
    }

    [Fact]
    public async Task GetPage_lists_the_customers_orders_newest_first()
    {
        var product = await shop.Send(Product(_publisherId, "product"));
        var afterPayment = await shop.Send(Product(_publisherId, "after") with { FieldFormFillingType = FieldFormFillingType.AfterPayment });
        var exchange = await shop.Send(Product(_publisherId, "exchange") with { ProductType = ProductType.Exchange, Properties = JObject.FromObject(new { amount = 1, currency = "USD" }) });
        // The campaign code comes from the publisher id, so it differs between tests sharing the
        // database. It is added before the permission product that refers to it.
        await shop.Db(db => { db.Campaigns.Add(new Campaign { Id = Guid.NewGuid(), PublisherId = _publisherId, Code = $"p{_publisherId:N}", Name = "P" }); return db.SaveChangesAsync(); });
        var permission = await shop.Send(Product(_publisherId, "permission") with
        {
            ProductType = ProductType.Permission, Properties = JObject.FromObject(new { unlockCampaigns = new[] { new { code = $"p{_publisherId:N}", mechanics = "m" } } })
        });
        await shop.Credit(_publisherId, Customer, 1000);
        await shop.Credit(_publisherId, "other", 1000);
        var first = await shop.Order(_publisherId, Customer, product.Id);
        var second = await shop.Order(_publisherId, Customer, afterPayment.Id);
        await shop.Order(_publisherId, Customer, exchange.Id);
        await shop.Order(_publisherId, Customer, permission.Id);
        await shop.Order(_publisherId, "other", product.Id);

        var page = await shop.Send(new ShopOrders.GetPage.Query { PublisherId = _publisherId, CustomerId = Customer });

        // Only 2 of the customer's 4 orders are listed: the exchange and permission orders are
        // not. The order by "other" is excluded too.
        Assert.Equal(2u, page.TotalCount);
        Assert.Equal([second.Id, first.Id], page.Items.Select(x => x.Id));
        // The AfterPayment order without a form stays New.
        Assert.Equal([second.Id], (await shop.Send(new ShopOrders.GetPage.Query { PublisherId = _publisherId, CustomerId = Customer, ShopOrderStatus = ShopOrderStatusType.New })).Items.Select(x => x.Id));
        Assert.Equal([first.Id, second.Id], (await shop.Send(new ShopOrders.GetPage.Query { PublisherId = _publisherId, CustomerId = Customer, SortDirection = Core.Contracts.SortDirectionType.Asc })).Items.Select(x => x.Id));
        Assert.Empty((await shop.Send(new ShopOrders.GetPage.Query { PublisherId = _publisherId, CustomerId = Customer, Page = 1 })).Items);
    }
}
