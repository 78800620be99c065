/*
 * Finds rows in customer_external_ids whose external platform and external id pair occurs more
 * than once, and keeps the earliest-created row of each such pair.
 */
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Retrievement.TalleZo;

public static class CustomerExternalIdsQueryExtensions
{
    public static IQueryable<CustomerExternalId> GetFirstRegisteredCustomerIdsForExternalDuplicates(this DbSet<CustomerExternalId> queryable)
    {
        // If a pair has rows created at t1 and t2 with t1 < t2, the pair counts 2 and its minimum
        // is t1, so only the t1 row is returned. A pair with one row is skipped, and rows that tie
        // on the earliest time are all returned.
        return queryable.FromSqlRaw(@"select * from customer_external_ids
                                        where (external_platform_id, external_id, created_at) IN (
                                                                                      select external_platform_id, external_id, min_created_at
                                                                                      from (
                                                                                            select external_platform_id, external_id, count(*) cnt, min(created_at)  min_created_at
                                                                                            from customer_external_ids
                                                                                            group by external_platform_id, external_id) dup
                                                                                      where dup.cnt > 1);");
    }
}
