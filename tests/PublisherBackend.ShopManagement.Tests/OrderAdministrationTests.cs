/*
 * Tests shop order administration through the ShopFixture command pipeline. It covers paged and
 * list queries with filters, sorting and attached fraud reports. It covers the check and
 * commitment transitions of Update with their error codes, refunds and stock returns, and bulk and
 * single deletion. It also covers posting to a local events endpoint and free PerfectFit orders.
 * Most tests start from ThreeOrders. Check and Commit each send an Update with exactly one of its
 * two statuses set.
 */
using System.Net;
using System.Net.Sockets;
using Core.Antifraud;
using Core.Contracts;
using Core.Exceptions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.FraudReportManagement.Contracts;
using PublisherBackend.ShopManagement.ShopOrders;
using PublisherBackend.Storage.Models.Shop;
using Xunit;
using Approved = PublisherBackend.ShopOrderExecutor.Contracts.ShopOrderApproved.Event;
using Management = PublisherBackend.ShopManagement.ShopOrders.Management;
using PerfectFit = PublisherBackend.ShopManagement.Contracts.ShopOrders.PerfectFit;
using static PublisherBackend.ShopManagement.Tests.ShopFixture;

namespace PublisherBackend.ShopManagement.Tests;

[Collection(nameof(ShopFixture))]
public class OrderAdministrationTests(ShopFixture shop)
{
    private readonly Guid _publisherId = Guid.NewGuid();

    /// <summary>
    /// Creates a RUB product and a USD product that fills its field form after payment. It credits
    /// both customers and places anna's RUB order, then boris's RUB and USD orders. Between is
    /// taken after the first order, so a CreatedAtFrom filter on it keeps only the last two. The
    /// USD order stays New, while the RUB orders end up FieldFormCompleted, as the status filters
    /// below rely on.
    /// </summary>
    private async Task<(ShopOrderInfo First, ShopOrderInfo Second, ShopOrderInfo Third, DateTime Between)> ThreeOrders()
    {
        var rub = await shop.Send(Product(_publisherId, "rub"));
        var usd = await shop.Send(Product(_publisherId, "usd") with { Currency = "USD", FieldFormFillingType = FieldFormFillingType.AfterPayment });
        await shop.Credit(_publisherId, "anna", 1000);
        await shop.Credit(_publisherId, "boris", 1000);
        await shop.Credit(_publisherId, "boris", 1000, "USD");
        var first = await shop.Order(_publisherId, "anna", rub.Id);
        var between = DateTime.UtcNow;
        var second = await shop.Order(_publisherId, "boris", rub.Id);
        var third = await shop.Order(_publisherId, "boris", usd.Id);
        return (first, second, third, between);
    }

    /// <summary>
    /// Sends only a check status, with a null commitment status.
    /// </summary>
    private Task<Management.ShopOrder> Check(Guid orderId, ShopOrderCheckStatus status) =>
        shop.Send(new Management.Update.Command(orderId, _publisherId, status, null));

    /// <summary>
    /// Sends only a commitment status, with a null check status.
    /// </summary>
    private Task<Management.ShopOrder> Commit(Guid orderId, ShopOrderCommitmentStatus status) =>
        shop.Send(new Management.Update.Command(orderId, _publisherId, null, status));

    [Fact]
    public async Task Management_GetPage_filters_sorts_pages_and_carries_fraud_reports()
    {
        var (first, second, third, between) = await ThreeOrders();
        // A red report on customer boris is expected on both of his orders and on none of anna's.
        shop.Get<InMemoryFraudReports>().Add(_publisherId, FraudReportEntityType.Customer, "boris", FraudReportColor.Red);

        async Task<Guid[]> Ids(Management.GetPage.Query query)
        {
            // Sets the publisher on each ad hoc query so every call stays inside this test's data.
            query.PublisherId = _publisherId;
            return (await shop.Send(query)).Items.Select(x => x.Id).ToArray();
        }

        var page = await shop.Send(new Management.GetPage.Query { PublisherId = _publisherId });
        Assert.Equal(3u, page.TotalCount);
        // Without a sort option, orders come newest first.
        Assert.Equal([third.Id, second.Id, first.Id], page.Items.Select(x => x.Id));
        Assert.Equal([1, 1, 0], page.Items.Select(x => x.FraudReports.Count));
        Assert.Equal([first.Id], await Ids(new() { CustomerId = "anna" }));
        // Ascending order on the default sort gives oldest first.
        Assert.Equal([first.Id, second.Id], await Ids(new() { ShopProductId = first.ShopProduct.Id, SortDirection = SortDirectionType.Asc }));
        Assert.Equal([third.Id, second.Id], await Ids(new() { CreatedAtFrom = between, CreatedAtTo = DateTime.UtcNow }));
        Assert.Equal([third.Id], await Ids(new() { Currency = "USD" }));
        Assert.Equal([third.Id], await Ids(new() { ShopOrderStatus = ShopOrderStatusType.New }));
        Assert.Equal(["anna", "boris", "boris"], (await shop.Send(new Management.GetPage.Query { PublisherId = _publisherId, SortBy = Management.GetPage.SortType.CustomerId, SortDirection = SortDirectionType.Asc })).Items.Select(x => x.CustomerId));
        // Page 1 is empty, so numbering starts at 0 and all three orders fit on page 0 with the
        // default size.
        Assert.Empty(await Ids(new() { Page = 1 }));
    }

    [Fact]
    public async Task Management_GetList_returns_all_the_filtered_orders()
    {
        var (first, second, third, _) = await ThreeOrders();

        var all = await shop.Send(new Management.GetList.Query { PublisherId = _publisherId });

        Assert.Equal([third.Id, second.Id, first.Id], all.Select(x => x.Id));
        Assert.Equal([second.Id, third.Id], (await shop.Send(new Management.GetList.Query { PublisherId = _publisherId, CustomerId = "boris", SortBy = Management.GetList.SortType.CreatedAt, SortDirection = SortDirectionType.Asc })).Select(x => x.Id));
        // Only the two RUB orders have completed their field form.
        Assert.Equal([second.Id, first.Id], (await shop.Send(new Management.GetList.Query { PublisherId = _publisherId, ShopOrderStatus = ShopOrderStatusType.FieldFormCompleted })).Select(x => x.Id));
        Assert.Equal([third.Id], (await shop.Send(new Management.GetList.Query { PublisherId = _publisherId, Currency = "USD" })).Select(x => x.Id));
    }

    [Fact]
    public async Task Approving_an_order_publishes_it_to_the_executor()
    {
        var (first, _, _, _) = await ThreeOrders();

        // Approval sets both the check status and the overall status, stamps CheckedAt and
        // publishes an approved event with the order's customer, currency and publisher.
        var approved = await Check(first.Id, ShopOrderCheckStatus.Approved);

        Assert.Equal((ShopOrderCheckStatus.Approved, ShopOrderStatusType.Approved), (approved.CheckStatus, approved.ShopOrderStatus));
        Assert.NotNull(approved.CheckedAt);
        Assert.Contains(new Approved(first.Id, "anna", "RUB", _publisherId), await shop.TakeMessages<Approved>());
        // Once approved, a later disapproval is refused.
        Assert.Contains("alreadyApproved", await Errors(() => Check(first.Id, ShopOrderCheckStatus.Disapproved)));
    }

    [Fact]
    public async Task Disapproving_an_order_gives_back_the_price_and_the_stock()
    {
        // A stock limit of 1 lets the single order take the last unit, so the restored value of 1
        // shows the unit came back.
        var product = await shop.Send(Product(_publisherId, "stock") with { StockLimit = 1 });
        await shop.Credit(_publisherId, "anna", 100);
        var order = await shop.Order(_publisherId, "anna", product.Id);

        var disapproved = await Check(order.Id, ShopOrderCheckStatus.Disapproved);

        Assert.Equal(ShopOrderStatusType.Disapproved, disapproved.ShopOrderStatus);
        Assert.Equal(100, await shop.Balance(_publisherId, "anna"));
        Assert.Equal(1, (await shop.Send(new ShopProduct.Management.Get.Query(product.Id, _publisherId))).StockLimit);
    }

    [Fact]
    public async Task Update_rejects_what_cannot_be_changed()
    {
        var (first, _, third, _) = await ThreeOrders();

        // The USD order is still New, so it cannot be approved yet.
        Assert.Contains("isBlocked", await Errors(() => Check(third.Id, ShopOrderCheckStatus.Approved)));
        // Setting both statuses in one Update is refused, and so is setting neither.
        Assert.Contains("notSupported", await Errors(() => shop.Send(new Management.Update.Command(first.Id, _publisherId, ShopOrderCheckStatus.Approved, ShopOrderCommitmentStatus.Committed))));
        Assert.Contains("notSupported", await Errors(() => shop.Send(new Management.Update.Command(first.Id, _publisherId, null, null))));
        // Undefined is not accepted as a target check status.
        Assert.Contains("invalid", await Errors(() => Check(first.Id, ShopOrderCheckStatus.Undefined)));
        // An order that is not yet approved cannot be committed.
        Assert.Contains("isBlocked", await Errors(() => Commit(first.Id, ShopOrderCommitmentStatus.Committed)));
        await Assert.ThrowsAsync<NotFoundException>(() => Check(Guid.NewGuid(), ShopOrderCheckStatus.Approved));
    }

    [Fact]
    public async Task Committing_an_order_posts_the_event_to_the_events_api()
    {
        // Takes a port that was free a moment ago for the local HTTP listener that stands in as
        // the events API.
        var port = FreePort();
        shop.Configuration[$"ConfigHub:{_publisherId}:eventsApiUrl"] = $"http://127.0.0.1:{port}/";
        // Lists the event type the publisher receives; the posted body's Type carries this name.
        shop.Configuration[$"ConfigHub:{_publisherId}:events:0"] = "CustomerGetShopProduct";
        shop.Get<InMemoryCustomers>().Add(_publisherId, "anna", "anna@example.com");
        var (first, _, _, _) = await ThreeOrders();
        await Check(first.Id, ShopOrderCheckStatus.Approved);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener starts and begins waiting before the commit is sent, so the request is not
        // missed.
        var received = listener.GetContextAsync();

        var committing = Commit(first.Id, ShopOrderCommitmentStatus.Committed);
        // The commit is awaited only after the response is closed below, since it waits on this
        // HTTP exchange. The 30-second limit keeps the test from hanging if no request arrives.
        var context = await received.WaitAsync(TimeSpan.FromSeconds(30));
        var body = JObject.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
        context.Response.Close();
        var committed = await committing;

        Assert.Equal(("/v4/events", "CustomerGetShopProduct", "anna"), (context.Request.Url!.AbsolutePath, body["Type"]!.ToString(), body["CustomerId"]!.ToString()));
        // The payload carries the customer's email from the customer store and the order id under
        // Definition.
        Assert.Equal(("anna@example.com", first.Id.ToString()), (body["Definition"]!["customerEmail"]!.ToString(), body["Definition"]!["Id"]!.ToString()));
        Assert.Equal(ShopOrderCommitmentStatus.Committed, committed.CommitmentStatus);
        // Committing an already committed order is refused with the same code as re-checking an
        // approved one.
        Assert.Contains("alreadyApproved", await Errors(() => Commit(first.Id, ShopOrderCommitmentStatus.Committed)));
    }

    [Fact]
    public async Task Commitment_status_refunds_when_uncommitted_and_is_blocked_after_paid()
    {
        // Stock starts at 3, and two gift orders take 2. Marking one Uncommitted returns its unit,
        // leaving the 2 checked below, and refunds its price.
        var product = await shop.Send(Product(_publisherId, "gift") with { ProductType = ProductType.Gift, StockLimit = 3 });
        var perfectFit = await shop.Send(Product(_publisherId, "fit") with { ProductType = ProductType.PerfectFit });
        await shop.Credit(_publisherId, "anna", 300);
        var uncommitted = await shop.Order(_publisherId, "anna", product.Id);
        var paid = await shop.Order(_publisherId, "anna", product.Id);
        var unsupported = await shop.Order(_publisherId, "anna", perfectFit.Id);
        foreach (var order in new[] { uncommitted, paid, unsupported })
            await Check(order.Id, ShopOrderCheckStatus.Approved);

        await Commit(uncommitted.Id, ShopOrderCommitmentStatus.Uncommitted);
        var paidOrder = await Commit(paid.Id, ShopOrderCommitmentStatus.Paid);

        Assert.Equal(100, await shop.Balance(_publisherId, "anna"));
        Assert.Equal(2, (await shop.Send(new ShopProduct.Management.Get.Query(product.Id, _publisherId))).StockLimit);
        // Paid is mirrored into the overall status, and any later commitment change is blocked.
        Assert.Equal(ShopOrderStatusType.Paid, paidOrder.ShopOrderStatus);
        Assert.Contains("isBlocked", await Errors(() => Commit(paid.Id, ShopOrderCommitmentStatus.Rejected)));
        // Commitment updates are refused for PerfectFit orders.
        Assert.Contains("notSupported", await Errors(() => Commit(unsupported.Id, ShopOrderCommitmentStatus.Committed)));
    }

    [Fact]
    public async Task BulkUpdate_and_BulkDelete_count_what_they_changed()
    {
        var (first, second, third, _) = await ThreeOrders();

        // Of three ids, only the first changes. The third is still New and blocked, and the random
        // id matches nothing, yet all three count in TotalCount.
        var updated = await shop.Send(new Management.BulkUpdate.Command([first.Id, third.Id, Guid.NewGuid()], _publisherId, ShopOrderCheckStatus.Approved, null));
        // The first order is approved by now and cannot be deleted, so only the second goes.
        var deleted = await shop.Send(new Management.BulkDelete.Command([first.Id, second.Id], _publisherId));

        Assert.Equal((3u, 1u, 2u, 1u), (updated.TotalCount, updated.AffectedCount, deleted.TotalCount, deleted.AffectedCount));
        Assert.Equal([first.Id, third.Id], (await shop.Send(new Management.GetList.Query { PublisherId = _publisherId, SortBy = Management.GetList.SortType.CreatedAt, SortDirection = SortDirectionType.Asc })).Select(x => x.Id));
        Assert.Equal(ShopOrderCheckStatus.Approved, (await shop.Send(new Management.GetList.Query { PublisherId = _publisherId, CustomerId = "anna" })).Single().CheckStatus);
    }

    [Fact]
    public async Task Delete_gives_back_the_price_unless_the_order_was_disapproved()
    {
        // Stock goes 5 to 2 after three orders. Disapproval returns one unit and deleting the
        // plain order another, giving 4. Deleting the disapproved order returns nothing more,
        // because its refund already happened. The balance follows the same pattern.
        var product = await shop.Send(Product(_publisherId, "stock") with { StockLimit = 5 });
        await shop.Credit(_publisherId, "anna", 300);
        var plain = await shop.Order(_publisherId, "anna", product.Id);
        var disapproved = await shop.Order(_publisherId, "anna", product.Id);
        var approved = await shop.Order(_publisherId, "anna", product.Id);
        await Check(disapproved.Id, ShopOrderCheckStatus.Disapproved);
        await Check(approved.Id, ShopOrderCheckStatus.Approved);

        await shop.Send(new Management.Delete.Command(plain.Id, _publisherId));
        await shop.Send(new Management.Delete.Command(disapproved.Id, _publisherId));

        Assert.Equal(200, await shop.Balance(_publisherId, "anna"));
        Assert.Equal(4, (await shop.Send(new ShopProduct.Management.Get.Query(product.Id, _publisherId))).StockLimit);
        Assert.Equal([approved.Id], (await shop.Send(new Management.GetList.Query { PublisherId = _publisherId })).Select(x => x.Id));
        // An approved order cannot be deleted.
        Assert.Contains("invalid", await Errors(() => shop.Send(new Management.Delete.Command(approved.Id, _publisherId))));
        // The plain order is gone, so deleting it a second time finds nothing.
        await Assert.ThrowsAsync<NotFoundException>(() => shop.Send(new Management.Delete.Command(plain.Id, _publisherId)));
    }

    [Fact]
    public async Task PerfectFit_creates_free_committed_orders_and_deletes_them_when_registration_fails()
    {
        foreach (var code in new[] { "fit-a", "fit-b" })
            await shop.Send(Product(_publisherId, code) with { ProductType = ProductType.PerfectFit });
        await shop.Send(Product(_publisherId, "ordinary"));

        // Each code gives the customer one free order that is approved and committed at once.
        await shop.Send(new PerfectFit.CreateCustomerFreeShopProducts.Command(_publisherId, "anna", ["fit-a", "fit-b"]));
        await shop.Send(new PerfectFit.CreateCustomerFreeShopProducts.Command(_publisherId, "boris", ["fit-a"]));

        var orders = await shop.Send(new Management.GetList.Query { PublisherId = _publisherId, CustomerId = "anna" });
        // Distinct folds anna's two orders into a single tuple, so both must have price 0,
        // Approved and Committed.
        Assert.Equal([(0L, ShopOrderCheckStatus.Approved, ShopOrderCommitmentStatus.Committed)], orders.Select(x => (x.Price, x.CheckStatus!.Value, x.CommitmentStatus!.Value)).Distinct());
        Assert.Equal(["fit-a", "fit-b"], await shop.Db(db => db.ShopOrders.Where(x => x.PublisherId == _publisherId && x.CustomerId == "anna").Select(x => x.ShopProduct.Code).OrderBy(x => x).ToListAsync()));
        // A second free order for the same customer and product is refused.
        Assert.Contains("ShopOrderAlreadyExist", await Errors(() => shop.Send(new PerfectFit.CreateCustomerFreeShopProducts.Command(_publisherId, "anna", ["fit-a"]))));
        Assert.Contains("ShopProductsNotFound", await Errors(() => shop.Send(new PerfectFit.CreateCustomerFreeShopProducts.Command(_publisherId, "anna", ["nothing"]))));
        // Carl has no orders, so the mix of a PerfectFit code and an ordinary one is what triggers
        // this error.
        Assert.Contains("InvalidShopProducts", await Errors(() => shop.Send(new PerfectFit.CreateCustomerFreeShopProducts.Command(_publisherId, "carl", ["fit-a", "ordinary"]))));

        // Removes every order of the customer who failed registration and leaves other customers'
        // orders untouched.
        await shop.Send(new PerfectFit.DeleteWhenCustomerFailRegistration.Command(_publisherId, "anna"));

        Assert.Equal(["boris"], (await shop.Send(new Management.GetList.Query { PublisherId = _publisherId })).Select(x => x.CustomerId));
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system assign a free port. It is read from the bound endpoint
        // and then released for HttpListener to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
