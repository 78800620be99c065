/*
 * Looks up a publisher's customer-level fraud report for one customer and returns its level as a
 * display word plus its description. When no undeleted matching report exists, both values come
 * back null.
 */
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.Feedback.GetCustomerFraudLevelString;

public sealed class QueryHandler
    : IRequestHandler<Query, QueryHandler.ResultElement>
{
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(
        PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<ResultElement> Handle(
        Query request,
        CancellationToken cancellationToken)
    {
        // The customer id is matched against the report's Value field, and only reports of the
        // Customer indicator type for the requesting publisher count.
        var fraudReport = await _dbContext
            .FraudReports
            .AsQueryable()
            .AsNoTracking()
            .NotDeleted()
            .Where(fr => fr.Type == Core.Antifraud.FraudIndicatorType.Customer && fr.Value == request.CustomerId && fr.PublisherId == request.PublisherId)
            .FirstOrDefaultAsync(cancellationToken);
        
        return new(fraudReport?.Level, fraudReport?.Description);
    }
    
    public class ResultElement
    {
        public string? Level { get; set; }
        public string? Description { get; set; }

        public ResultElement(string? level, string? description)
        {
            // Only the four known level codes get a name, e.g. "red" becomes "красный"; a null or
            // any other code yields a null Level.
            Level = level switch
            {
                "green" => "зелёный",
                "yellow" => "жёлтый",
                "red" => "красный",
                "violet" => "фиолетовый",
                _ => null
            };
            Description = description;
        }
    }
}
