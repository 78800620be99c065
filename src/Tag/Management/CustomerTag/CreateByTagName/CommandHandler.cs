/*
 * Attaches tags to a customer by tag name. The names are validated against the publisher's tags,
 * resolved to tags through a mediator query, and their ids are passed to the Create command with
 * the creator. Validation runs first and throws on failure, so an empty or unmatched name list
 * never reaches the lookup or the creation.
 */
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using MediatR;
using PublisherBackend.CustomerManagement.Contracts.Tag.Management;
using PublisherBackend.CustomerManagement.Contracts.Tag.Management.CustomerTag.CreateByTagName;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models.Tag;
using Microsoft.EntityFrameworkCore;
using System.Collections.Immutable;

namespace PublisherBackend.CustomerManagement.Tag.Management.CustomerTag.CreateByTagName;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;

    public CommandHandler(PublisherBackendDbContext dbContext, IMediator mediator)
    {
        _dbContext = dbContext;
        _mediator = mediator;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // ValidateAndThrowAsync throws a FluentValidation ValidationException carrying the
        // "missing" or "notFound" message, which ends the handler before either mediator call.
        await new Validator(_dbContext).ValidateAndThrowAsync(request, cancellationToken);
        var tags = await _mediator.Send(new Contracts.Tag.Management.GetListByName.Query(request.PublisherId, request.TagNames), cancellationToken);
        await _mediator.Send(new Create.Command(request.PublisherId, request.CustomerId, tags.Select(x => x.Id).ToImmutableList(),
            request.CreatedBy), cancellationToken);
    }

    private class Validator : AbstractValidator<Command>
    {
        public Validator(PublisherBackendDbContext dbContext)
        {
            RuleFor(x => x.TagNames)
                .NotEmpty()
                .WithMessage("missing")
                .MustAsync(async (request, names, ct) =>
                {
                    // Names are lowercased and de-duplicated before counting. For example, ["Vip",
                    // "vip", "Gold"] becomes ["vip", "gold"], and the check passes only when
                    // exactly 2 matching non-deleted tags of this publisher are counted.
                    var normalizedNames = names.Select(x => x.ToLowerInvariant()).Distinct().ToImmutableList();
                    var count = await dbContext.Tags.AsNoTracking()
                        .NotDeleted()
                        .CountAsync(
                            x => x.PublisherId == request.PublisherId && normalizedNames.Contains(x.Name),
                            ct);

                    return count == normalizedNames.Count;
                })
                .WithMessage("notFound");
        }
    }
}
