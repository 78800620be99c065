/*
 * Removes tags from a customer by name. The GetListByName query turns the names into tags, and
 * their ids go to the Delete command together with the deleting user.
 */
using Core.Contracts;
using MediatR;
using PublisherBackend.CustomerManagement.Contracts.Tag.Management;
using PublisherBackend.CustomerManagement.Contracts.Tag.Management.CustomerTag.DeleteTagByName;
using System.Collections.Immutable;

namespace PublisherBackend.CustomerManagement.Tag.Management.CustomerTag.DeleteByTagName;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly IMediator _mediator;

    public CommandHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // No validation runs before this lookup, so only the tags the query returns are passed on
        // for deletion.
        var tags = await _mediator.Send(new Contracts.Tag.Management.GetListByName.Query(request.PublisherId, request.TagNames), cancellationToken);
        await _mediator.Send(new Delete.Command(request.PublisherId, request.CustomerId, tags.Select(x => x.Id).ToImmutableList(),
            request.DeletedBy), cancellationToken);
    }
}
