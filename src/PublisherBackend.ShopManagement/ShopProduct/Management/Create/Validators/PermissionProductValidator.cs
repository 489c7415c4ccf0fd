/*
 * Checks permission product properties: the object must be present and list unlock campaigns, and
 * each listed campaign must be non-null, carry a code and match a stored campaign code.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.ShopManagement.ShopProduct.ProductTypePropertiesModels;
using PublisherBackend.Storage.Models;
using Core.Extensions;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.Create.Validators;

public class PermissionProductValidator : AbstractValidator<PermissionTypeProperties>
{
    public PermissionProductValidator(PublisherBackendDbContext dbContext)
    {
        RuleFor(x => x)
            .NotNull().WithMessage(ErrorCode.missing)
            .Must(x => x.UnlockCampaigns.NotEmpty())
            .WithName(nameof(PermissionTypeProperties.UnlockCampaigns)).WithMessage(ErrorCode.missing)
            .ChildRules(rules =>
            {
                rules.RuleForEach(x => x.UnlockCampaigns).NotEmpty().MustAsync(async (c, campaign, ct) =>
                {
                    // An empty code fails at once without querying the database; otherwise the
                    // lookup is by code alone.
                    if (String.IsNullOrEmpty(campaign.Code))
                        return false;
                    return await dbContext.Campaigns.AnyAsync(c => c.Code == campaign.Code,ct);
                }).WithMessage(ErrorCode.notFound);
            });
    }
}
