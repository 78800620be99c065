/*
 * Flags and thresholds that say whether payrolls can be created: blocked, too little cashback, or
 * insufficient balance, along with the minimal amounts.
 */
namespace PublisherBackend.CustomerManagement.Retriever;

public class PayrollsCreationAbilityStatus
{
    public bool IsBlocked { get; set; }

    public bool NotEnoughCashback { get; set; }

    public bool InsufficientBalance { get; set; }

    [Obsolete("удалить после перехода фронта на данные по шлюзам")]
    public long MinimalPayrollAmount { get; set; }

    /// <summary>
    /// Its currency, MinimalCashbackCurrency, is nullable, so this minimum may come without one.
    /// </summary>
    public long MinimalCashbackAmount { get; set; }

    public string? MinimalCashbackCurrency { get; set; }
}
