/*
 * MediatR query returning a customer's long amounts keyed by string; ShouldIncludePenny defaults
 * to false.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.Balance.GetReal;

public sealed record Query(Guid PublisherId, string CustomerId, bool ShouldIncludePenny = false) : IRequest<Dictionary<string, long>>;
