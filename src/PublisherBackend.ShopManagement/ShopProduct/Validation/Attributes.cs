/*
 * Validation attributes: a plain subclass of the framework's Required, and GreaterThanZero.
 */
using System.ComponentModel.DataAnnotations;

namespace PublisherBackend.ShopManagement.ShopProduct.Validation;

public class RequiredAttribute : System.ComponentModel.DataAnnotations.RequiredAttribute;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public class GreaterThanZeroAttribute : ValidationAttribute
{
    /// <summary>
    /// Null passes; for other values, 0 and -5 fail and 0.01 passes, and non-numeric input makes
    /// Convert.ToDecimal throw.
    /// </summary>
    public override bool IsValid(object? value) => value is null || Convert.ToDecimal(value) > 0;
}
