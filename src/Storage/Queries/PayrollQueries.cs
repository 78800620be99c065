/*
 * IQueryable extensions that narrow payrolls to one customer of one publisher, optionally leaving
 * out the rejected ones. They compose into a single query that runs in the database.
 */
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Storage.Queries;

public static class PayrollQueries
{
    /// <summary>
    /// Both ids must match. The rejected-payroll filter builds on this one, so a change here
    /// changes both queries.
    /// </summary>
    public static IQueryable<DbPayroll> GetCustomerPayrolls(this IQueryable<DbPayroll> payrolls, string customerId, Guid publisherId) =>
        payrolls.Where(x => x.CustomerId == customerId && x.PublisherId == publisherId);

    /// <summary>The customer's payrolls that neither the check disapproved nor the commitment rejected.</summary>
    public static IQueryable<DbPayroll> GetNonRejectedCustomerPayrolls(this IQueryable<DbPayroll> payrolls, string customerId, Guid publisherId) =>
        payrolls.GetCustomerPayrolls(customerId, publisherId)
            .Where(x => x.CheckStatus != PayrollCheckStatus.Disapproved && x.CommitmentStatus != PayrollCommitmentStatus.Rejected);
}
