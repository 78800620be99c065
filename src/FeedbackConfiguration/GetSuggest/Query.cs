/*
 * Query for a page of id-name suggestions, with an optional title to match.
 */
using Core.Contracts;
using MediatR;
using PublisherBackend.Platform.Contracts.Retailer;

namespace PublisherBackend.CustomerManagement.FeedbackConfiguration.GetSuggest;

public sealed record Query(string? Title) : IRequest<PageableReadOnlyCollection<IdNameDto>>;
