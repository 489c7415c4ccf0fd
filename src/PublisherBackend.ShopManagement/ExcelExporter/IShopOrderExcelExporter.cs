using Core.ExcelProcessing.Writing;
using Query = PublisherBackend.ShopManagement.ShopOrders.Management.GetList.Query;

namespace PublisherBackend.ShopManagement.ExcelExporter;

/// <summary>
/// Binds the generic Excel exporter to the management order-list query.
/// </summary>
public interface IShopOrderExcelExporter : IExcelExporter<Query>;
