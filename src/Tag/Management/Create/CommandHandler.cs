/*
 * Creates a tag for a publisher. The handler validates the command, then reduces the name to
 * trimmed lowercase and takes a lock keyed on that name and the publisher. It then checks that no
 * non-deleted tag with that name exists before inserting the entity. The saved entity is returned
 * as a contract copy.
 */
using FluentValidation;
using FluentValidation.Results;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.Tag.Management;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Tag;
using Core.Exceptions;
using Core.Locking;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.CustomerManagement.Tag.Management.Create;

public sealed class CommandHandler : IRequestHandler<Command, Contracts.Tag.Management.Tag>
{
    private readonly PublisherBackendDbContext dbContext;

    private readonly ILockManager lockManager;

    public CommandHandler(PublisherBackendDbContext dbContext, ILockManager lockManager)
    {
        this.dbContext = dbContext;
        this.lockManager = lockManager;
    }

    public async Task<Contracts.Tag.Management.Tag> Handle(
        Command request,
        CancellationToken cancellationToken)
    {
        // Limits apply to the raw input before trimming, so a 101-character name that ends in one
        // space is rejected even though it would be stored as 100 characters.
        new Validator().ValidateAndThrow(request);

        // Names are stored and compared in this form, so "Sport " and "sport" count as the same
        // tag.
        var normalizedTagName = request.Name.Trim().ToLowerInvariant();

        // For the name "sport" the key is "customer-management.tag.create.sport." followed by the
        // publisher id.
        await lockManager.TryAcquire(
            $"customer-management.tag.create.{normalizedTagName}.{request.PublisherId}");

        if (await dbContext
            .Tags
            .AsNoTracking()
            .NotDeleted()
            .AnyAsync(x => x.PublisherId == request.PublisherId
                           && x.Name == normalizedTagName,
                cancellationToken))
        {
            // Reported on Name with the code alreadyExists, the same shape the validator's
            // failures take.
            throw new NotValidException(new[] { new ValidationFailure("Name", "alreadyExists") });
        }

        var newEntity = new PublisherBackend.Storage.Models.Tag.Tag
        {
            Id = Guid.NewGuid(),
            PublisherId = request.PublisherId,
            Name = normalizedTagName,
            Description = request.Description?.Trim(),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            CreatedBy = request.CreatedBy,
            UpdatedBy = request.CreatedBy
        };

        dbContext.Tags.Add(newEntity);

        await dbContext.SaveChangesAsync(cancellationToken);

        return new Contracts.Tag.Management.Tag(
            newEntity.Id,
            newEntity.PublisherId,
            newEntity.Name,
            newEntity.Description,
            newEntity.CreatedAt,
            newEntity.UpdatedAt,
            newEntity.CreatedBy,
            newEntity.UpdatedBy);
    }

    private class Validator : AbstractValidator<Command>
    {
        public Validator()
        {
            // Stop cascade means an empty name reports only "missing", not a length error as well.
            RuleFor(x => x.Name)
                .Cascade(CascadeMode.Stop)
                .NotEmpty()
                .WithMessage("missing")
                .MaximumLength(100)
                .WithMessage("tooLong");

            RuleFor(x => x.Description)
                .MaximumLength(1000)
                .WithMessage("tooLong")
                .When(x => !string.IsNullOrWhiteSpace(x.Description));
        }
    }
}
