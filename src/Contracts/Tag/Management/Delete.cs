/*
 * Command naming one tag by id within a publisher, plus its deleter.
 */
using MediatR;

namespace PublisherBackend.CustomerManagement.Contracts.Tag.Management.Delete;

public sealed record Command(Guid Id, Guid PublisherId, string DeletedBy) : IRequest;
