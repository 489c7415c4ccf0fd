/*
 * Tests the Excel export and import of shop orders through the shared ShopFixture. The export test
 * places two orders and reads the exported workbook back with EPPlus. It checks the file name, the
 * header row and the first data row. The import tests build a workbook in memory with Sheet, send
 * the Import command and check the row counts. They also check that errors are keyed by worksheet
 * row number, and that the resulting orders and balances match.
 */
using Core.Extensions;
using Microsoft.Extensions.DependencyInjection;
using OfficeOpenXml;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.ShopManagement.ExcelExporter;
using PublisherBackend.Storage.Models.Shop;
using Xunit;
using Management = PublisherBackend.ShopManagement.ShopOrders.Management;
using static PublisherBackend.ShopManagement.Tests.ShopFixture;

namespace PublisherBackend.ShopManagement.Tests;

/// <summary>
/// The collection attribute makes xUnit share one ShopFixture instance with the other classes in
/// that collection and run them one after another.
/// </summary>
[Collection(nameof(ShopFixture))]
public class ExcelTests(ShopFixture shop)
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test works under its own publisher
    /// and sees none of the other tests' data in the shared fixture.
    /// </summary>
    private readonly Guid _publisherId = Guid.NewGuid();

    [Fact]
    public async Task Export_writes_the_orders_under_the_column_titles()
    {
        shop.Configuration[$"ConfigHub:{_publisherId}:publisherName"] = "Acme";
        var product = await shop.Send(Product(_publisherId, "product") with { Price = 40 });
        await shop.Credit(_publisherId, "anna", 100);
        var first = await shop.Order(_publisherId, "anna", product.Id);
        var last = await shop.Order(_publisherId, "anna", product.Id);
        var orders = await shop.Send(new Management.GetList.Query { PublisherId = _publisherId });
        // Looks up each order's CreatedAt in the listed orders and formats it in Moscow time,
        // because the exported file name uses Moscow time while the cells checked below use the
        // raw value.
        string Moscow(Guid id) => orders.Single(x => x.Id == id).CreatedAt.ToMoscowTimeZone().ToString(Defaults.Default24HourDateTimeFormat);

        // The exporter is resolved from a fresh service scope, which is disposed at the end of the
        // test.
        using var scope = shop.Services.CreateScope();
        var (fileName, content) = await scope.ServiceProvider.GetRequiredService<IShopOrderExcelExporter>()
            .Export(new Management.GetList.Query { PublisherId = _publisherId }, _publisherId);

        // The name joins the configured publisher name with the first and last order dates.
        Assert.Equal($"Acme - Заказы - {Moscow(first.Id)} - {Moscow(last.Id)}.xlsx", fileName);
        using var package = new ExcelPackage(new MemoryStream(content));
        var sheet = package.Workbook.Worksheets.First();
        Assert.Equal(["Покупатель", "ID товара в магазине", "Цена", "Валюта", "Дата создания", "Дата обновления", "Дата проверки", "Дата отправки в ПС", "Дата обработки в ПС"],
            Enumerable.Range(1, 9).Select(x => sheet.Cells[1, x].Text));
        // Row 2 matches orders[0], the first item of the default-sorted list, and the three check
        // and processing dates are blank because neither order was reviewed.
        Assert.Equal(["anna", product.Id.ToString(), "40", "RUB", orders[0].CreatedAt.ToString(Defaults.Default24HourDateTimeFormat),
                orders[0].UpdatedAt.ToString(Defaults.Default24HourDateTimeFormat), "", "", ""],
            Enumerable.Range(1, 9).Select(x => sheet.Cells[2, x].Text));
        // Header plus two orders gives a last used row of 3.
        Assert.Equal(3, sheet.Dimension.End.Row);
    }

    [Fact]
    public async Task Import_creates_an_order_per_row_and_counts_only_the_created_ones()
    {
        var product = await shop.Send(Product(_publisherId, "imported") with { Price = 70, OrderAvailableOnlyByAdmin = true });
        await shop.Send(Product(_publisherId, "inactive") with { IsActive = false });
        shop.Get<InMemoryCustomers>().Add(_publisherId, "anna");
        shop.Get<InMemoryCustomers>().Add(_publisherId, "boris");
        await shop.Credit(_publisherId, "boris", 100);

        // Sheet rows start at 2, so the inactive product on the second data row is reported under
        // key 3 with the "@" key. The other two rows still create orders. The padded " anna " ends
        // up as "anna".
        var result = await shop.Send(new Management.Import.Command(_publisherId, Sheet(
            ["imported", " anna ", "Approved", "true"],
            ["inactive", "anna", "", "true"],
            ["imported", "boris", "", "false"])));

        Assert.Equal((3u, 2u), (result.TotalCount, result.AffectedCount));
        Assert.Equal(3u, Assert.Single(result.Errors).Key);
        Assert.Equal(["invalid"], result.Errors[3]["@"]);
        var orders = await shop.Send(new Management.GetList.Query { PublisherId = _publisherId, SortBy = Management.GetList.SortType.CustomerId, SortDirection = Core.Contracts.SortDirectionType.Asc });
        Assert.Equal([("anna", (ShopOrderCheckStatus?)ShopOrderCheckStatus.Approved), ("boris", null)], orders.Select(x => (x.CustomerId, x.CheckStatus)));
        // With the accrual flag true, anna's price is credited and then charged, so she stays at 0
        // without prior credit. With false, boris pays 70 from his 100.
        Assert.Equal((0L, 30L), (await shop.Balance(_publisherId, "anna"), await shop.Balance(_publisherId, "boris")));
    }

    [Fact]
    public async Task Import_reports_unknown_customers_products_and_accrual_flags_by_row_and_creates_nothing()
    {
        await shop.Send(Product(_publisherId, "imported"));
        shop.Get<InMemoryCustomers>().Add(_publisherId, "anna");

        // Row 2 is valid, yet no order is expected. When a row has a field error, as here, the
        // whole import creates nothing. This differs from the "@" error in the previous test.
        var result = await shop.Send(new Management.Import.Command(_publisherId, Sheet(
            ["imported", "anna", "", "true"],
            ["imported", "stranger", "", "true"],
            ["unknown", "anna", "", "true"],
            ["imported", "anna", "", ""])));

        Assert.Equal((4u, 0u), (result.TotalCount, result.AffectedCount));
        Assert.Equal(["CustomerId"], result.Errors[3].Keys);
        Assert.Equal(["ShopProductCode"], result.Errors[4].Keys);
        Assert.Equal(["IsAutoCreatableCustomerAccrual"], result.Errors[5].Keys);
        Assert.Empty(await shop.Send(new Management.GetList.Query { PublisherId = _publisherId }));
    }

    /// <summary>
    /// Writes the four import column titles into row 1 and each given row from row 2 on, reading
    /// exactly four values per row. The bytes are copied into a new stream because the package is
    /// disposed on return.
    /// </summary>
    private static MemoryStream Sheet(params string[][] rows)
    {
        using var package = new ExcelPackage();
        var sheet = package.Workbook.Worksheets.Add("Orders");
        string[] titles = ["Код товара", "Идентификатор пользователя (customer_id)", "Статус заказа (не заполняется/Approved/Disapproved)",
            "Нужно ли автоматически провести начисление и списание стоимости приза по счету покупателя (true/false)"];
        for (var column = 0; column < titles.Length; column++)
            sheet.Cells[1, column + 1].Value = titles[column];
        for (var row = 0; row < rows.Length; row++)
        for (var column = 0; column < titles.Length; column++)
            sheet.Cells[row + 2, column + 1].Value = rows[row][column];
        return new MemoryStream(package.GetAsByteArray());
    }
}
