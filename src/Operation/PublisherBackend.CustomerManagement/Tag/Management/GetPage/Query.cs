using Core.Contracts;
using MediatR;
using PublisherBackend.CustomerManagement.Contracts.Tag.Management;

namespace PublisherBackend.CustomerManagement.Tag.Management.GetPage;

public class Query : IRequest<PageableReadOnlyCollection<Contracts.Tag.Management.Tag>>, IPageableRequest
{
    uint IPageableRequest.MinPageCount => 10;

    uint IPageableRequest.MaxPageCount => 100;

    uint IPageableRequest.DefaultPageCount => 30;
}
