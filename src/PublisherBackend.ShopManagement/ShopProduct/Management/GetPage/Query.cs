/*
 * Request for one page of a publisher's shop products, sent through MediatR. It carries optional
 * code, name, date-range, active and deliverable filters plus sort and paging settings.
 */
using Core.Contracts;
using MediatR;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.GetPage;

public class Query : IPageableRequest, IRequest<PageableReadOnlyCollection<ResultElement>>
{
    public Guid PublisherId { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public DateTime? StartedAtFrom { get; set; }
    public DateTime? StartedAtTo { get; set; }
    public DateTime? FinishedAtFrom { get; set; }
    public DateTime? FinishedAtTo { get; set; }
    public bool? IsActive { get; set; }
    public bool? IsDeliverable { get; set; }
    public SortType SortBy { get; set; }
    public SortDirectionType? SortDirection { get; set; }
    public uint? Page { get; set; }
    public uint? PageSize { get; set; }

    /// <summary>
    /// Fixed limits exposed through IPageableRequest: minimum 10, maximum 100, default 30.
    /// </summary>
    public uint MinPageCount => 10;
    public uint MaxPageCount => 100;
    public uint DefaultPageCount => 30;
}
