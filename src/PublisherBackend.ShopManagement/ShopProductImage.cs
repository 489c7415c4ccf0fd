/*
 * Describes one image kind and the resolutions available for it.
 */
namespace PublisherBackend.ShopManagement;

public class ShopProductImage
{
    public ShopProductImageType Type { get; set; }
    public string[] Resolutions { get; set; }
}
