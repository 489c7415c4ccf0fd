/*
 * FluentValidation rules for a reorder command. Exactly one of BeforeId and AfterId must be set,
 * and the one that is set must match a non-deleted shop product. The existence checks query the
 * database asynchronously, so the validator has to be run through an async call such as
 * ValidateAndThrowAsync.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.ShopManagement.ShopProduct.Management.Reorder
{
    public class Validator : AbstractValidator<Command>
    {
        public Validator(PublisherBackendDbContext dbContext)
        {
            // Rejects the command when both anchors are set or when both are null.
            RuleFor(x => x)
                .Must(x => (x.BeforeId == null && x.AfterId != null) || (x.BeforeId != null && x.AfterId == null))
                .WithMessage("invalid")
                .WithName("@");

            When(x => x.BeforeId != null, () =>
            {
                RuleFor(x => x.BeforeId)
                    .MustAsync(async (x, ct) => await dbContext.ShopProducts.NotDeleted().AnyAsync(y => x == y.Id, ct))
                    .WithMessage("invalid");
            });

            When(x => x.AfterId != null, () =>
            {
                RuleFor(x => x.AfterId)
                    .MustAsync(async (x, ct) => await dbContext.ShopProducts.NotDeleted().AnyAsync(y => x == y.Id, ct))
                    .WithMessage("invalid");
            });
        }
    }
}
