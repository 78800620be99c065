/*
 * Lists one customer's active tag assignments for a publisher. The assignment rows are read
 * without tracking, along with their tags, and each is mapped to a DTO holding the assignment id,
 * the tag's id and name, and the assignment's creation time.
 */
using Core.CustomerManagement.Contracts.Tag.Management.CustomerTag;
using Core.Contracts;
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using CustomerTagStorage = PublisherBackend.Storage.Models.Tag.CustomerTag;
using CustomerTagDto = Core.CustomerManagement.Contracts.Tag.Management.CustomerTag.CustomerTag;

namespace PublisherBackend.CustomerManagement.Tag.Management.CustomerTag.GetAll;

public class GetQueryHandler : IRequestHandler<GetQuery, ResultElement>
{
    private readonly PublisherBackendDbContext _dbContext;

    public GetQueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<ResultElement> Handle(GetQuery request, CancellationToken cancellationToken)
    {
        // Include loads the related Tag, so x.Tag is filled in for the mapping below instead of
        // being left unloaded.
        var tags = await _dbContext.CustomerTags.NotDeleted().AsNoTracking()
            .Where(x => x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId)
            .Include(x => x.Tag).ToArrayAsync(cancellationToken);

        // A customer with no assignments yields a result with an empty list, not null.
        return new ResultElement(request.PublisherId, request.CustomerId,
            tags.Select(x => new CustomerTagDto(
                x.Id,
                new IdName<Guid>
                {
                    Id = x.Tag.Id,
                    Name = x.Tag.Name
                },
                x.CreatedAt)).ToList());
    }
}
