using System.Collections.Generic;

namespace PublisherBackend.CustomerManagement.Retriever
{
    /// <summary>
    /// Баланс клиента
    /// </summary>
    public class CustomerBalance
    {
        /// <summary>
        /// Id клиента
        /// </summary>
        public string CustomerId { get; }

        /// <summary>
        /// Доступные балы
        /// Ключ среза, значение доступных балов клиента
        /// </summary>
        public Dictionary<string, long> CurrentRewardAmount { get; }

        /// <param name="customerId">Id клиента</param>
        /// <param name="currentRewardAmount">Доступные балы</param>
        public CustomerBalance(string customerId, Dictionary<string, long> currentRewardAmount)
        {
            // Both values are stored as passed, without null checks.
            CustomerId = customerId;
            // Only the reference is kept, so later changes to the caller's dictionary show through
            // here.
            CurrentRewardAmount = currentRewardAmount;
        }
    }
}
