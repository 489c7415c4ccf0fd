/*
 * Declares an empty sealed record with no members, only a type.
 */
namespace PublisherBackend.ShopManagement;

public sealed record AssemblyMarker;
