/*
 * Holds a bonus accrual as a whole-number amount and its currency string.
 */
namespace PublisherBackend.CustomerManagement.Registration;

public class CustomerBonusAccrual
{
    public long Amount { get; set; }
    public string Currency { get; set; }
}
