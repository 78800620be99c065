/*
 * Links one or more existing tags to a publisher's customer. The validator queries the database to
 * confirm that every tag id belongs to the publisher and is not deleted, and that none is already
 * linked to the customer. Only then does the handler add one link row per id and save them in one
 * call.
 */
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Tag;

namespace PublisherBackend.CustomerManagement.Tag.Management.CustomerTag.Create;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext dbContext;

    public CommandHandler(PublisherBackendDbContext dbContext)
    {
        this.dbContext = dbContext;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        await new Validator(dbContext).ValidateAndThrowAsync(request, cancellationToken);

        // Each row gets its own new id and its own UtcNow reading.
        dbContext.CustomerTags.AddRange(request.TagIds.Select(x => new PublisherBackend.Storage.Models.Tag.CustomerTag
        {
            Id = Guid.NewGuid(),
            PublisherId = request.PublisherId,
            CustomerId = request.CustomerId,
            TagId = x,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = request.CreatedBy
        }));

        await dbContext.SaveChangesAsync(cancellationToken);
    }

    private class Validator : AbstractValidator<Command>
    {
        public Validator(PublisherBackendDbContext dbContext)
        {
            // Matching rows are counted against the list length, so a repeated id fails: for [a,
            // b, a] two rows match against a count of three, giving "notFound".
            RuleFor(x => x.TagIds)
                .NotEmpty()
                .WithMessage("missing")
                .MustAsync(async (request, ids, ct) => await dbContext
                    .Tags
                    .AsNoTracking()
                    .NotDeleted()
                    .CountAsync(x => x.PublisherId == request.PublisherId
                                     && ids.Contains(x.Id),
                        ct) == ids.Count)
                .WithMessage("notFound");

            // The whole request is rejected if any requested tag is already linked to this
            // customer; linking [a, b] when a is linked fails.
            RuleFor(x => x.CustomerId)
                .NotEmpty()
                .WithMessage("missing")
                .MustAsync(async (request, customerId, ct) =>
                    !await dbContext
                        .CustomerTags
                        .AsNoTracking()
                        .NotDeleted()
                        .AnyAsync(x => x.PublisherId == request.PublisherId
                                       && x.CustomerId == customerId
                                       && request.TagIds.Contains(x.TagId),
                            ct))
                .WithMessage("duplicate");
        }
    }
}
