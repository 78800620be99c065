/*
 * Updates only the description of a publisher's tag. The handler validates the command, loads the
 * not-deleted tag matching both id and publisher, then stores the trimmed description with the
 * update time and user. It saves and returns a contract built from the saved entity, leaving name
 * and creation fields untouched.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Core.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.Tag.Management;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Tag;
using Core.Storage.EntityFrameworkCore;

namespace PublisherBackend.CustomerManagement.Tag.Management.Update;

public sealed class CommandHandler(PublisherBackendDbContext dbContext)
    : IRequestHandler<Command, PublisherBackend.CustomerManagement.Contracts.Tag.Management.Tag>
{
    private readonly PublisherBackendDbContext _dbContext = dbContext;

    public async Task<Contracts.Tag.Management.Tag> Handle(Command request, CancellationToken cancellationToken)
    {
        // Validation runs before any database access, so an over-long description throws
        // FluentValidation's ValidationException without issuing a query.
        new Validator().ValidateAndThrow(request);

        // Filtering on PublisherId as well as Id makes another publisher's tag look not found
        // instead of letting it be updated.
        var entity = await _dbContext.Tags
            .NotDeleted()
            .FirstOrDefaultAsync(x => x.Id == request.Id && x.PublisherId == request.PublisherId, cancellationToken)
            ?? throw new NotFoundException();
        // A null description stays null, while whitespace-only text becomes an empty string after
        // trimming.
        entity.Description = request.Description?.Trim();
        entity.UpdatedAt = DateTime.UtcNow;
        entity.UpdatedBy = request.UpdatedBy;
        await _dbContext.SaveChangesAsync(cancellationToken);
        return new Contracts.Tag.Management.Tag(
            entity.Id,
            entity.PublisherId,
            entity.Name,
            entity.Description,
            entity.CreatedAt,
            entity.UpdatedAt,
            entity.CreatedBy,
            entity.UpdatedBy
        );
    }
    
    private class Validator : AbstractValidator<Command>
    {
        public Validator()
        {
            // Length is measured on the untrimmed text, and null or whitespace-only descriptions
            // skip the rule. For example, 1001 characters with surrounding spaces fails even
            // though trimming would shorten it.
            RuleFor(x => x.Description)
                .MaximumLength(1000).WithMessage("tooLong")
                .When(x => !string.IsNullOrWhiteSpace(x.Description));
        }
    }
}
