using Core.Contracts;
using MediatR;

namespace PublisherBackend.CustomerManagement.CustomerSuggestions.GetPage;

public class Query : IRequest<PageableReadOnlyCollection<IdName<string>?>>, IPageableRequest
{
    uint IPageableRequest.MinPageCount => 1;

    uint IPageableRequest.MaxPageCount => 100;

    uint IPageableRequest.DefaultPageCount => 5;
}
