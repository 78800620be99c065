/*
 * Builds raw SQL queries that join customer registrations to their customer statistics and keep
 * only rows with a cashback entry for the given currency. One method also sorts by that amount.
 * Both methods pass the currency to FromSqlRaw, which fills the {0} placeholder with it as a
 * database parameter.
 */
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Retrievement;

public static class CustomerRegistrationQueryableExtensions
{
    public static IQueryable<CustomerRegistration> OrderByTotalCashback(this DbSet<CustomerRegistration> customerRegistrations,
        string currency,
        Core.Contracts.Http.SortOptionsDirection direction)
    {
        // The inner query reads the entry for the currency key from the total_cashback value into
        // a column named currency_cashback. Registrations with no statistics row or no entry for
        // that currency are dropped by the outer where clause.
        string sql = @"select * from (select customer_registrations.*, cs.total_cashback -> {0} currency_cashback from customer_registrations
                join customer_statistic cs on customer_registrations.customer_id = cs.customer_id and customer_registrations.publisher_id = cs.publisher_id) p where currency_cashback is not null";
        // A direction other than Ascending or Descending adds no order by clause, so the row order
        // is left to the database.
        switch (direction)
        {
            case Core.Contracts.Http.SortOptionsDirection.Ascending:
                sql += " order by currency_cashback asc ";
                break;
            case Core.Contracts.Http.SortOptionsDirection.Descending:
                sql += " order by currency_cashback desc ";
                break;
        }

        return customerRegistrations.FromSqlRaw(sql, currency);
    }

    public static IQueryable<CustomerRegistration> FilterByCashbackCurrency(this DbSet<CustomerRegistration> customerRegistrations,
        string currency)
    {
        string sql = @"select * from (select customer_registrations.*, cs.total_cashback -> {0} currency_cashback from customer_registrations
                join customer_statistic cs on customer_registrations.customer_id = cs.customer_id and customer_registrations.publisher_id = cs.publisher_id) p where currency_cashback is not null";

        // Runs the same query as OrderByTotalCashback but without sorting, so it acts only as a
        // filter on the currency.
        return customerRegistrations.FromSqlRaw(sql, currency);
    }
}
