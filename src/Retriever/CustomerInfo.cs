/*
 * Plain data holder gathering a customer's contact details, reward amounts, expiring amounts,
 * cards, properties, communications and tags, with public setters and no logic.
 * CurrentRewardAmount has the same string-to-long shape as CustomerBalance.CurrentRewardAmount.
 */
using System;
using System.Collections.Generic;

using Core.Contracts;

using PublisherBackend.CustomerCardRegistration.Models.Enums;
using PublisherBackend.CustomerCommunications.Contracts.GetPage;
using PublisherBackend.CustomerManagement.CustomerCards.Models;
using PublisherBackend.CustomerManagement.CustomerProperties;

namespace PublisherBackend.CustomerManagement.Retriever
{
    public class CustomerInfo
    {
        public string CustomerId { get; set; }
        
        public string BrandlinkId { get; set; }
        
        public string FirstName { get; set; }
        
        public string Email { get; set; }
        
        public string PhoneCode { get; set; }
        
        public string PhoneNumber { get; set; }
        
        /// <summary>
        /// Marked obsolete in favor of NearestExpiringCurrencyAmount, which holds one
        /// ExpiringAmount per string key instead of a single accrual; any use of this property
        /// raises a compiler warning.
        /// </summary>
        [Obsolete("use NearestExpiringCurrencyAmount")]
        public ExpirableAccrual NearestExpirableAccrual { get; set; }

        public IDictionary<string, ExpiringAmount> NearestExpiringCurrencyAmount { get; set; }

        public Dictionary<string, long> CurrentRewardAmount { get; set; }
        
        public PayrollsCreationAbilityStatus PayrollsCreationAbilityStatus { get; set; }

        public IReadOnlyCollection<CustomerPropertiesDto> Properties { get; set; }

        public IReadOnlyCollection<CardDto> Cards { get; set; }
        
        /// <summary>
        /// Nullable, so an unset value stays distinct from false.
        /// </summary>
        public bool? IsEmailVerified { get; set; }

        public bool HaveMarketplacesEmails { get; set; }
        
        public List<ResultElement> CustomerCommunications { get; set; }

        public List<IdName> Tags { get; set; }
    }
}
