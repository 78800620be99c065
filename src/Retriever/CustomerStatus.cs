/*
 * Immutable customer status that holds only whether the email is verified, set through the
 * constructor.
 */
namespace PublisherBackend.CustomerManagement.Retriever;

public class CustomerStatus
{
    public CustomerStatus(bool isEmailVerified)
    {
        IsEmailVerified = isEmailVerified;
    }

    public bool IsEmailVerified { get; }
}
