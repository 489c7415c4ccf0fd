/*
 * Requires a promo group and asks through MediatR whether it exists and is active for the
 * publisher given to the constructor.
 */
using PublisherBackend.PromoCode.Contracts.PromoCodeGroups.CheckGroupExistence;
using PublisherBackend.ShopManagement.ShopProduct.ProductTypePropertiesModels;
using MediatR;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.Create.Validators;

using FluentValidation;

public class PromoCodeProductValidator : AbstractValidator<PromoCodeTypeProperties>
{
    public PromoCodeProductValidator(IMediator mediator, Guid publisherId)
    {
        // Stop cascade skips the lookup when PromoGroup is empty, so x.Id is never read from a
        // missing group.
        RuleFor(x => x.PromoGroup).Cascade(CascadeMode.Stop).NotEmpty()
            .MustAsync(async (command, x, _) =>
            {
                return await mediator.Send(new PublisherBackend.PromoCode.Contracts.PromoCodeGroups.CheckGroupExistence.Command(publisherId, x.Id, verifyActive: true));
            }).WithMessage(ErrorCode.notFound);
    }
}
