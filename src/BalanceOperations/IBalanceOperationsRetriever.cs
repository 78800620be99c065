/*
 * Declares the status and type values of balance operations, plus a retriever that returns a
 * publisher customer's operations as a pageable collection.
 */
using Core.Contracts;

namespace PublisherBackend.CustomerManagement.BalanceOperations;

public enum BalanceOperationStatus
{
    InProgress,
    Disapproved,
    Rejected,
    Paid,
}

public enum BalanceOperationType
{
    Track,
    Accrual,
    Payroll
}

public interface IBalanceOperationsRetriever
{
    Task<IPageableReadOnlyCollection<BalanceOperation>> Get(string customerId, GetBalanceOperationsPageableRequest request, Guid publisherId);
}
